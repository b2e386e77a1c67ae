/*
 * Tests that the scheduler's state survives in its two configuration files. A restart through
 * Start must bring it back, a service stopped at once still writes a file, and the newer of two
 * files is loaded while later saves overwrite the files in turn.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace SLGraphScheduler.Tests
{
    public class StateTests : SchedulerTest
    {
        [Fact]
        public void StateIsKeptAcrossRestart()
        {
            CreateGraphs("Enc");
            Send("<Server Server='Local'/>", "<Request Request='LoadGraph'><Graph Name='Src' Input='cam1'/></Request>");
            CreateTask("News", "Enc", "Src");
            Send("<Task Task='News'/>", "<Request Request='SetGraphDependencies' Graph='Enc' Server='Local'><Dependecy Graph='Src' Server='Local'/></Request>");
            string start = Time(DateTime.Now.AddDays(1));
            string id = ScheduleTask("News", "StartTime='" + start + "'", "<TaskTimeDesc DayOfWeek='Sunday' StartTime='" + start + "'/>");

            Scheduler.Stop();
            Start();

            Assert.Equal("Stopped", TaskState("News"));
            XmlElement graphs = Send("<Task Task='News'/>", "<Request Request='ListGraphs'/>");
            Assert.Equal(new[] { "Enc", "Src" }, Values(graphs, "Graph/@Name"));
            // The dependency element keeps the request's own spelling, Dependecy.
            Assert.Equal("Src", graphs.SelectSingleNode("Graph[@Name='Enc']/Dependecy/@Graph").Value);
            Assert.Equal("cam1", ((XmlElement)Send(Graph("Src"), "<Request Request='GetConfiguration'/>").SelectSingleNode("Graph")).GetAttribute("Input"));
            XmlElement entry = (XmlElement)Send("<Schedule/>", "<Request Request='ListTasks'/>").SelectSingleNode("Task");
            Assert.Equal("News", entry.GetAttribute("Task"));
            Assert.Equal(start, entry.GetAttribute("StartTime"));
            Assert.Equal("Sunday", ((XmlElement)entry.SelectSingleNode("TaskTimeDesc")).GetAttribute("DayOfWeek"));
        }

        /// <summary>
        /// Exposes the protected OnStart and OnStop of the service base class, so the test can call
        /// them back to back.
        /// </summary>
        class Service : SchedulerService
        {
            public void StartAndStop()
            {
                OnStart(null);
                OnStop();
            }
        }

        [Fact]
        public void ServiceStoppedBeforeItsHostIsUpSavesTheState()
        {
            // OnStop follows OnStart at once, before the host can be up, and the first file must
            // still exist afterwards.
            new Service().StartAndStop();
            Assert.True(File.Exists(ConfigFiles[0]));
        }

        [Fact]
        public void NewerFileIsLoadedAndOlderOverwritten()
        {
            Scheduler.Stop();
            DateTime now = DateTime.Now;
            // File a is saved two minutes ago and file b one minute ago. File b holds the newer
            // state, so its task New is expected to be the one loaded.
            File.WriteAllText(ConfigFiles[0], "<Configuration SavingTime='" + Time(now.AddMinutes(-2)) + "'><Tasks><Task Name='Old'/></Tasks></Configuration>");
            File.WriteAllText(ConfigFiles[1], "<Configuration SavingTime='" + Time(now.AddMinutes(-1)) + "'><Tasks><Task Name='New'/></Tasks></Configuration>");
            Start();

            Assert.Equal("Stopped", TaskState("New"));
            Assert.Null(Send("<GraphScheduler/>", "<Request Request='ListTasks'/>").SelectSingleNode("Task[@Name='Old']"));

            // Saves are expected to alternate: first they overwrite the older file a, then file b.
            // File a must not contain Golf.
            CreateTask("Sport");
            Assert.Contains("Name=\"Sport\"", File.ReadAllText(ConfigFiles[0]));
            CreateTask("Golf");
            Assert.Contains("Name=\"Golf\"", File.ReadAllText(ConfigFiles[1]));
            Assert.DoesNotContain("Golf", File.ReadAllText(ConfigFiles[0]));
        }
    }
}
