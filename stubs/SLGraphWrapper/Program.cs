// Stand-in for the SLGraphWrapper graph manager service: hosts GraphManager where the scheduler
// looks for it and runs until it is stopped.
using System;
using System.ServiceModel;
using System.Threading;

namespace SLGraphWrapperStub
{
    public static class Program
    {
        public const string Address = "net.tcp://localhost:8731/SLGraphWrapper";

        public static ServiceHost Open(GraphManager manager)
        {
            ServiceHost host = new ServiceHost(manager);
            NetTcpBinding binding = new NetTcpBinding
            {
                ReaderQuotas = { MaxStringContentLength = 1000000 },
                MaxBufferSize = 1000000,
                MaxReceivedMessageSize = 1000000,
                Security = { Mode = SecurityMode.None }
            };
            host.AddServiceEndpoint(typeof(ISLGraphWrapper), binding, Address);
            host.Open();
            return host;
        }

        static void Main()
        {
            Open(new GraphManager());
            Console.WriteLine("SLGraphWrapper stand-in listening on " + Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
