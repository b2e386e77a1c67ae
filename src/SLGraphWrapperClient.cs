using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;

[DebuggerStepThrough]
[GeneratedCode("System.ServiceModel", "3.0.0.0")]
public class SLGraphWrapperClient : ClientBase<ISLGraphWrapper>, ISLGraphWrapper
{
    public SLGraphWrapperClient()
    {
    }

    public SLGraphWrapperClient(string endpointConfigurationName)
        : base(endpointConfigurationName)
    {
    }

    public SLGraphWrapperClient(string endpointConfigurationName, string remoteAddress)
        : base(endpointConfigurationName, remoteAddress)
    {
    }

    public SLGraphWrapperClient(string endpointConfigurationName, EndpointAddress remoteAddress)
        : base(endpointConfigurationName, remoteAddress)
    {
    }

    public SLGraphWrapperClient(Binding binding, EndpointAddress remoteAddress)
        : base(binding, remoteAddress)
    {
    }

    public bool OpenSession(string sessionId, int secondsToDeath)
    {
        return Channel.OpenSession(sessionId, secondsToDeath);
    }

    public bool CloseSession(string sessionId)
    {
        return Channel.CloseSession(sessionId);
    }

    public bool UpdateSessionState(string sessionId, int secondsToDeath)
    {
        return Channel.UpdateSessionState(sessionId, secondsToDeath);
    }

    public bool ProcessRequest(out string result, string sessionId, string obj, string request)
    {
        return Channel.ProcessRequest(out result, sessionId, obj, request);
    }
}
