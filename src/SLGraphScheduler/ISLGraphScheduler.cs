using System;
using System.ServiceModel;

namespace SLGraphScheduler
{
    /// <summary>
    /// Sessions are keyed by Guid. secondsToDeath sets how long a session lasts before it must be
    /// updated.
    /// </summary>
    [ServiceContract]
    public interface ISLGraphScheduler
    {
        // Возвращает false в случае всех критических ошибок (например ошибка lock-файла) для останова обслуживающего приложения
        [OperationContract]
        bool OpenSession(out Guid sessionId, int secondsToDeath);

        [OperationContract]
        bool CloseSession(Guid sessionId);

        [OperationContract]
        bool UpdateSessionState(Guid sessionId, int secondsToDeath);

        // Возвращает false в случае всех критических ошибок
        [OperationContract]
        bool ProcessRequest(Guid sessionId, string obj, string request, out string result);
    }   
}
