using System;
using System.Xml;
using Xunit;

namespace SLGraphScheduler.Tests
{
    public class SessionTests : SchedulerTest
    {
        [Fact]
        public void SessionIsOpenedUpdatedAndClosed()
        {
            // A second session is opened beside the one the base class holds, so closing it leaves
            // Send's session usable. After closing, updating and sending through it fail, as does
            // a Guid never issued.
            Guid session;
            Assert.True(Scheduler.OpenSession(out session, 60));
            Assert.True(Scheduler.UpdateSessionState(session, 60));
            Assert.True(Scheduler.CloseSession(session));

            string result;
            Assert.False(Scheduler.UpdateSessionState(session, 60));
            Assert.False(Scheduler.ProcessRequest(session, "<GraphScheduler/>", "<Request Request='ListTasks'/>", out result));
            Assert.False(Scheduler.ProcessRequest(Guid.NewGuid(), "<GraphScheduler/>", "<Request Request='ListTasks'/>", out result));
        }

        [Fact]
        public void ExpiredSessionEndsTheConfigurationItBegan()
        {
            CreateGraphs("Enc");
            Guid session;
            string result;
            Assert.True(Scheduler.OpenSession(out session, 1));
            Assert.True(Scheduler.ProcessRequest(session, Graph("Enc"), "<Request Request='BeginConfiguration' CreationPurpose='Configuration'/>", out result));
            Assert.Single(StandInGraphs());

            WaitFor(() => GraphState("Enc") == "Stopped" && StandInGraphs().Length == 0);
            Assert.False(Scheduler.UpdateSessionState(session, 60));
        }
    }

    public class GraphSchedulerTests : SchedulerTest
    {
        [Fact]
        public void TaskIsCreatedListedAndDeleted()
        {
            // CreateTask answers with the new Task element, and a new task is Stopped.
            XmlElement created = Send("<GraphScheduler/>", "<Request Request='CreateTask' Name='News'/>");
            Assert.Equal("News", ((XmlElement)created.SelectSingleNode("Task")).GetAttribute("Name"));
            Assert.Equal("Stopped", TaskState("News"));

            Send("<GraphScheduler/>", "<Request Request='DeleteTask' Name='News'/>");
            Assert.Null(Send("<GraphScheduler/>", "<Request Request='ListTasks'/>").SelectSingleNode("Task"));
        }

        [Fact]
        public void TakenTaskNameIsRefused()
        {
            CreateTask("News");
            Send("<GraphScheduler/>", "<Request Request='CreateTask' Name='News'/>", false);
            Assert.Single(Send("<GraphScheduler/>", "<Request Request='ListTasks'/>").SelectNodes("Task"));
        }

        [Fact]
        public void ListServersShowsServersWithTheirGraphs()
        {
            CreateGraphs("Enc", "Src");
            // Only Enc is put under configuration, so ListServers is expected to show the two
            // graphs of the Local server in different states.
            Send(Graph("Enc"), "<Request Request='BeginConfiguration' CreationPurpose='Configuration'/>");

            XmlElement server = (XmlElement)Send("<GraphScheduler/>", "<Request Request='ListServers'/>").SelectSingleNode("Server");
            Assert.Equal("Local", server.GetAttribute("Name"));
            Assert.Equal("localhost", server.GetAttribute("Address"));
            Assert.Equal("Configuration", GraphState("Enc"));
            Assert.Equal("Stopped", GraphState("Src"));
        }
    }
}
