using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using SLGraphWrapperStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SLGraphScheduler.Tests
{
    /// <summary>
    /// Each test starts from no configuration files, with the graph manager stand-in hosted on port
    /// 8731 and a scheduler created as SchedulerService creates it, whose graph server has opened
    /// its session on the stand-in.
    /// </summary>
    public abstract class SchedulerTest : IDisposable
    {
        protected readonly GraphManager Manager;
        protected static readonly string[] ConfigFiles =
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration_a.xml"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration_b.xml")
        };

        ServiceHost host;
        protected SLGraphScheduler Scheduler;
        protected Guid Session;

        protected SchedulerTest()
        {
            foreach (string file in ConfigFiles)
                File.Delete(file);
            Manager = new GraphManager();
            Start();
        }

        public void Dispose()
        {
            Scheduler.Stop();
            host.Abort();
        }

        protected void Start()
        {
            // A new host for each scheduler: Mono's net.tcp listener may reset a new connection
            // while the last scheduler's connection is still closing.
            host?.Abort();
            host = SLGraphWrapperStub.Program.Open(Manager);
            int sessions = Calls("UpdateSessionState").Length;
            Scheduler = new SLGraphScheduler();
            Assert.True(Scheduler.OpenSession(out Session, 60));
            WaitFor(() => Calls("UpdateSessionState").Length > sessions);
        }

        protected XmlElement Send(string obj, string request, bool expected = true)
        {
            string result;
            Assert.Equal(expected, Scheduler.ProcessRequest(Session, obj, request, out result));
            if (string.IsNullOrEmpty(result))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(result);
            return doc.DocumentElement;
        }

        /// <summary>
        /// The values of the attributes that the XPath selects, in document order.
        /// </summary>
        protected static string[] Values(XmlNode node, string xpath)
        {
            return node.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.Value).ToArray();
        }

        protected static string Graph(string name)
        {
            return "<Graph Server='Local' Graph='" + name + "'/>";
        }

        protected void CreateGraphs(params string[] names)
        {
            foreach (string name in names)
                Send("<Server Server='Local'/>", "<Request Request='CreateGraph' Name='" + name + "'/>");
        }

        protected void CreateTask(string task, params string[] graphs)
        {
            Send("<GraphScheduler/>", "<Request Request='CreateTask' Name='" + task + "'/>");
            foreach (string graph in graphs)
                Send("<Task Task='" + task + "'/>", "<Request Request='AddGraph' Name='" + graph + "' Server='Local'/>");
        }

        /// <summary>
        /// Adds a schedule entry for the task (attributes and TaskTimeDesc children as given) and
        /// returns its Id.
        /// </summary>
        protected string ScheduleTask(string task, string attributes = "", string descriptions = "")
        {
            XmlElement result = Send("<Schedule/>", "<Request Request='AddTask'><Task Task='" + task + "' " + attributes + ">" + descriptions + "</Task></Request>");
            return ((XmlElement)result.SelectSingleNode("Task")).GetAttribute("Id");
        }

        protected static string Time(DateTime time)
        {
            return time.ToBinary().ToString();
        }

        protected string GraphState(string name)
        {
            XmlElement servers = Send("<GraphScheduler/>", "<Request Request='ListServers'/>");
            return ((XmlElement)servers.SelectSingleNode("Server[@Name='Local']/Graph[@Name='" + name + "']")).GetAttribute("State");
        }

        protected string TaskState(string name)
        {
            XmlElement tasks = Send("<GraphScheduler/>", "<Request Request='ListTasks'/>");
            return ((XmlElement)tasks.SelectSingleNode("Task[@Name='" + name + "']")).GetAttribute("State");
        }

        /// <summary>
        /// The stand-in's lines for the calls that mention the text, in the order received.
        /// </summary>
        protected string[] Calls(string text)
        {
            lock (Manager.Calls)
                return Manager.Calls.Where(line => line.Contains(text)).ToArray();
        }

        protected GraphManager.Graph[] StandInGraphs()
        {
            lock (Manager.Calls)
                return Manager.Graphs.ToArray();
        }

        /// <summary>
        /// Polls until the condition holds, for at most ten seconds.
        /// </summary>
        protected static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
                System.Threading.Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}
