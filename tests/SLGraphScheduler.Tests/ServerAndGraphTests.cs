using System;
using System.Threading;
using System.Xml;
using SLGraphWrapperStub;
using Xunit;

namespace SLGraphScheduler.Tests
{
    public class ServerTests : SchedulerTest
    {
        const string Server = "<Server Server='Local'/>";

        [Fact]
        public void GraphsAreCreatedLoadedListedAndDeleted()
        {
            CreateGraphs("Enc");
            Send(Server, "<Request Request='LoadGraph'><Graph Name='Src' Input='cam1'><Output Port='1'/></Graph></Request>");
            XmlElement list = Send(Server, "<Request Request='ListGraphs'/>");
            Assert.Equal(new[] { "Enc", "Src" }, Values(list, "Graph/@Name"));
            Assert.Equal("Stopped", ((XmlElement)list.SelectSingleNode("Graph[@Name='Src']")).GetAttribute("State"));

            // GetConfiguration is expected to give back the loaded element as it was sent,
            // attribute and child alike.
            XmlElement config = (XmlElement)Send(Graph("Src"), "<Request Request='GetConfiguration'/>").SelectSingleNode("Graph");
            Assert.Equal("cam1", config.GetAttribute("Input"));
            Assert.NotNull(config.SelectSingleNode("Output[@Port='1']"));

            // Deleting by name leaves only Src, so the count drops from two to one.
            Send(Server, "<Request Request='DeleteGraph' Name='Enc'/>");
            Assert.Single(Send(Server, "<Request Request='ListGraphs'/>").SelectNodes("Graph"));
        }

        [Fact]
        public void TakenGraphNameIsRefusedWithCode18()
        {
            CreateGraphs("Enc");
            // ENC differs from Enc only in case, so the taken-name check is expected to ignore
            // case. CreateGraph and LoadGraph are both refused with the same code, and nothing is
            // added.
            Assert.Equal("18", Send(Server, "<Request Request='CreateGraph' Name='ENC'/>", false).GetAttribute("MessageCode"));
            Assert.Equal("18", Send(Server, "<Request Request='LoadGraph'><Graph Name='Enc'/></Request>", false).GetAttribute("MessageCode"));
            Assert.Single(Send(Server, "<Request Request='ListGraphs'/>").SelectNodes("Graph"));
        }

        [Fact]
        public void DeleteGraphIsRefusedWhileItsTaskIsScheduled()
        {
            CreateGraphs("Enc");
            CreateTask("News", "Enc");
            // The entry starts a day from now, so the task is not running yet. The refusal can
            // only rest on the graph belonging to a scheduled task.
            ScheduleTask("News", "StartTime='" + Time(DateTime.Now.AddDays(1)) + "'");

            Send(Server, "<Request Request='DeleteGraph' Name='Enc'/>", false);
            Assert.Single(Send(Server, "<Request Request='ListGraphs'/>").SelectNodes("Graph"));
        }
    }

    public class GraphTests : SchedulerTest
    {
        [Fact]
        public void GraphIsRenamedAndItsConfigurationKept()
        {
            CreateGraphs("Enc");
            // SetConfiguration with only a Name attribute renames the graph. Afterwards it is
            // reached only under the new name, and both GetConfiguration and Save report that name
            // in the Graph element.
            Send(Graph("Enc"), "<Request Request='SetConfiguration' Name='Encoder'/>");

            Assert.Equal("Stopped", GraphState("Encoder"));
            XmlElement config = (XmlElement)Send(Graph("Encoder"), "<Request Request='GetConfiguration'/>").SelectSingleNode("Graph");
            Assert.Equal("Encoder", config.GetAttribute("Name"));
            XmlElement saved = (XmlElement)Send(Graph("Encoder"), "<Request Request='Save'/>").SelectSingleNode("Graph");
            Assert.Equal("Encoder", saved.GetAttribute("Name"));

            // A whole configuration brings its graph's name with it.
            Send(Graph("Encoder"), "<Request Request='SetConfiguration' Configuration='&lt;Graph Name=\"Mux\" Bitrate=\"4000\"/&gt;'/>");
            config = (XmlElement)Send(Graph("Mux"), "<Request Request='GetConfiguration'/>").SelectSingleNode("Graph");
            Assert.Equal("4000", config.GetAttribute("Bitrate"));
        }

        [Fact]
        public void TakenNameIsRefusedAndLogged()
        {
            CreateGraphs("Enc", "Src");
            // Both renames collide with Src: once in lower case as a Name, once in upper case
            // inside a whole configuration.
            Send(Graph("Enc"), "<Request Request='SetConfiguration' Name='src'/>", false);
            Send(Graph("Enc"), "<Request Request='SetConfiguration' Configuration='&lt;Graph Name=\"SRC\"/&gt;'/>", false);

            XmlElement log = Send(Graph("Enc"), "<Request Request='GetLog'/>");
            // Each refusal is expected to leave two log entries, giving codes 2, 17, 2, 17 in this
            // order, and the graph stays Stopped.
            Assert.Equal(new[] { "2", "17", "2", "17" }, Values(log, "Log/@MessageCode"));
            Assert.Equal("Stopped", GraphState("Enc"));
        }

        [Fact]
        public void LogIsReadTimedAndCleared()
        {
            CreateGraphs("Enc");
            // The time is read before anything is logged. After ClearLog, the test checks that
            // GetLastLogTime falls back to this first value rather than to the cleared entry's
            // time.
            string startTime = Send(Graph("Enc"), "<Request Request='GetLastLogTime'/>").GetAttribute("Time");
            Send(Graph("Enc"), "<Request Request='SetConfiguration' Name='Encoder'/>");

            // The rename leaves exactly one entry, and its Time must equal what GetLastLogTime now
            // reports.
            XmlElement entry = (XmlElement)Send(Graph("Encoder"), "<Request Request='GetLog'/>").SelectSingleNode("Log");
            Assert.Equal("-6", entry.GetAttribute("MessageCode"));
            Assert.Equal(entry.GetAttribute("Time"), Send(Graph("Encoder"), "<Request Request='GetLastLogTime'/>").GetAttribute("Time"));

            Send(Graph("Encoder"), "<Request Request='ClearLog'/>");
            Assert.Null(Send(Graph("Encoder"), "<Request Request='GetLog'/>").SelectSingleNode("Log"));
            Assert.Equal(startTime, Send(Graph("Encoder"), "<Request Request='GetLastLogTime'/>").GetAttribute("Time"));
        }
    }

    public class GraphConfigurationTests : SchedulerTest
    {
        [Fact]
        public void ConfigurationIsBegunOnTheStandInAndSaved()
        {
            CreateGraphs("Enc");
            Send(Graph("Enc"), "<Request Request='BeginConfiguration' CreationPurpose='Configuration'/>");
            Assert.Equal("Configuration", GraphState("Enc"));
            GraphManager.Graph graph = Assert.Single(StandInGraphs());
            Assert.Equal("Enc", graph.Name);
            Assert.Equal("Configuration", graph.State);

            graph.Configuration.SetAttribute("Bitrate", "4000");
            Send(Graph("Enc"), "<Request Request='EndConfiguration' Save='True'/>");

            Assert.Equal("Stopped", GraphState("Enc"));
            Assert.Empty(StandInGraphs());
            Assert.Single(Calls("Request=\"DeleteGraph\" Id=\"" + graph.Id + "\""));
            XmlElement config = (XmlElement)Send(Graph("Enc"), "<Request Request='GetConfiguration'/>").SelectSingleNode("Graph");
            Assert.Equal("4000", config.GetAttribute("Bitrate"));
        }

        [Fact]
        public void GraphAndComponentRequestsReachTheStandIn()
        {
            CreateGraphs("Enc");
            Send(Graph("Enc"), "<Request Request='BeginConfiguration' CreationPurpose='Configuration'/>");
            Guid id = Assert.Single(StandInGraphs()).Id;

            Send(Graph("Enc"), "<Request Request='ListLinks'/>");
            Assert.Single(Calls("<Graph Id=\"" + id + "\" /> <Request Request='ListLinks'/>"));
            Send("<InputDevice Server='Local' Graph='Enc' Device='cam1'/>", "<Request Request='SetProperty'/>");
            // For a component, the Server attribute is expected to be dropped and the Graph and
            // Device attributes kept by name.
            Assert.Single(Calls("<InputDevice Graph=\"Enc\" Device=\"cam1\" /> <Request Request='SetProperty'/>"));
        }

        [Fact]
        public void ConfigurationAndForwardingAreRefusedInTheWrongState()
        {
            CreateGraphs("Enc");
            XmlElement begin = Send(Graph("Enc"), "<Request Request='BeginConfiguration'/>", false);
            Assert.Equal("2", begin.GetAttribute("MessageCode"));
            Assert.Equal("Stopped", GraphState("Enc"));

            XmlElement forward = Send(Graph("Enc"), "<Request Request='ListLinks'/>", false);
            Assert.Equal("7", forward.GetAttribute("MessageCode"));
            Assert.Empty(Calls("CreateGraph"));
            Assert.Empty(Calls("ListLinks"));
        }

        [Fact]
        public void ConfigurationWaitsForAStartUnderWayAndIsRefused()
        {
            CreateGraphs("Enc");
            CreateTask("News", "Enc");
            bool begun = true;
            Thread client;
            // Holding the stand-in's list holds its answers, so the schedule's start of Enc waits.
            lock (Manager.Calls)
            {
                ScheduleTask("News");
                Thread.Sleep(1000);
                client = new Thread(() => begun = Scheduler.ProcessRequest(Session, Graph("Enc"), "<Request Request='BeginConfiguration' CreationPurpose='Configuration'/>", out _));
                client.Start();
                Thread.Sleep(1000);
            }
            // Releasing the lock lets the start finish and the client's request return. begun
            // starts true, so a thread that never ran would fail the check below.
            client.Join();

            Assert.False(begun);
            Assert.Equal("Running", GraphState("Enc"));
            Assert.Single(StandInGraphs());
        }
    }
}
