using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace SLGraphScheduler.Tests
{
    public class TaskTests : SchedulerTest
    {
        const string News = "<Task Task='News'/>";

        [Fact]
        public void GraphsAreAddedLinkedListedAndRemoved()
        {
            CreateGraphs("Enc", "Src", "Mux");
            CreateTask("News", "Enc", "Src", "Mux");
            // Enc is given two dependencies, which are listed back in the order sent.
            Send(News, "<Request Request='SetGraphDependencies' Graph='Enc' Server='Local'><Dependecy Graph='Src' Server='Local'/><Dependecy Graph='Mux' Server='Local'/></Request>");
            XmlElement list = Send(News, "<Request Request='ListGraphs'/>");
            Assert.Equal(new[] { "Src", "Mux" }, Values(list, "Graph[@Name='Enc']/Dependecy/@Graph"));

            // Removing Src from the task is expected to remove it from Enc's dependencies too,
            // leaving only Mux.
            Send(News, "<Request Request='RemoveGraph' Name='Src' Server='Local'/>");
            list = Send(News, "<Request Request='ListGraphs'/>");
            Assert.Equal(new[] { "Enc", "Mux" }, Values(list, "Graph/@Name"));
            Assert.Equal(new[] { "Mux" }, Values(list, "Graph[@Name='Enc']/Dependecy/@Graph"));

            // Renaming the task to Sport leaves no task named News, so the last ListGraphs through
            // News is refused.
            Send(News, "<Request Request='SetConfiguration' Name='Sport'/>");
            Assert.Equal("Stopped", TaskState("Sport"));
            Send(News, "<Request Request='ListGraphs'/>", false);
        }

        [Fact]
        public void GraphOfAnotherTaskIsRefused()
        {
            CreateGraphs("Enc");
            CreateTask("News", "Enc");
            CreateTask("Sport");
            // Enc already belongs to News, so adding it to Sport is refused and Sport stays empty.
            Send("<Task Task='Sport'/>", "<Request Request='AddGraph' Name='Enc' Server='Local'/>", false);
            Assert.Null(Send("<Task Task='Sport'/>", "<Request Request='ListGraphs'/>").SelectSingleNode("Graph"));
        }

        [Fact]
        public void EditsAreRefusedWhileTheTaskRuns()
        {
            CreateGraphs("Enc", "Src", "Mux");
            CreateTask("News", "Enc", "Src");
            // An entry with no times starts the task at once, and WaitFor holds until the task is
            // Running.
            ScheduleTask("News");
            WaitFor(() => TaskState("News") == "Running");

            // While the task runs, adding, removing and linking are each refused. The list still
            // shows the task as it was before it started.
            Send(News, "<Request Request='AddGraph' Name='Mux' Server='Local'/>", false);
            Send(News, "<Request Request='RemoveGraph' Name='Src' Server='Local'/>", false);
            Send(News, "<Request Request='SetGraphDependencies' Graph='Enc' Server='Local'><Dependecy Graph='Src' Server='Local'/></Request>", false);
            XmlElement list = Send(News, "<Request Request='ListGraphs'/>");
            Assert.Equal(new[] { "Enc", "Src" }, Values(list, "Graph/@Name"));
            Assert.Null(list.SelectSingleNode("Graph/Dependecy"));
        }
    }

    public class ScheduleTests : SchedulerTest
    {
        const string Schedule = "<Schedule/>";

        [Fact]
        public void EntriesAreAddedListedModifiedAndRemoved()
        {
            CreateTask("News");
            string start = Time(DateTime.Now.AddDays(1));
            // The entry starts a day from now, so it cannot start the task while the test edits
            // it.
            string id = ScheduleTask("News", "StartTime='" + start + "'", "<TaskTimeDesc DayOfWeek='Sunday'/>");
            XmlElement entry = (XmlElement)Send(Schedule, "<Request Request='ListTasks'/>").SelectSingleNode("Task");
            Assert.Equal(id, entry.GetAttribute("Id"));
            Assert.Equal("News", entry.GetAttribute("Task"));
            Assert.Equal(start, entry.GetAttribute("StartTime"));

            // ModifyTask replaces the entry rather than merging into it. Daily is added, StartTime
            // disappears because it is not sent again, and the Sunday description gives way to the
            // single Friday one.
            Send(Schedule, "<Request Request='ModifyTask'><Task Id='" + id + "' Daily='1'><TaskTimeDesc DayOfWeek='Friday' StartTime='" + start + "'/></Task></Request>");
            entry = (XmlElement)Send(Schedule, "<Request Request='ListTasks'/>").SelectSingleNode("Task");
            Assert.Equal("1", entry.GetAttribute("Daily"));
            Assert.False(entry.HasAttribute("StartTime"));
            Assert.Equal("Friday", ((XmlElement)Assert.Single(entry.SelectNodes("TaskTimeDesc"))).GetAttribute("DayOfWeek"));

            Send(Schedule, "<Request Request='RemoveTask'><Task Id='" + id + "'/></Request>");
            Assert.Null(Send(Schedule, "<Request Request='ListTasks'/>").SelectSingleNode("Task"));
        }

        [Fact]
        public void UnknownTaskOrEntryIsRefused()
        {
            CreateTask("News");
            string id = ScheduleTask("News", "StartTime='" + Time(DateTime.Now.AddDays(1)) + "'");
            string unknown = Guid.NewGuid().ToString();

            // Sport is not a task and the other Id was never issued, so all three requests are
            // refused and the one real entry stays unchanged.
            Send(Schedule, "<Request Request='AddTask'><Task Task='Sport'/></Request>", false);
            Send(Schedule, "<Request Request='ModifyTask'><Task Id='" + unknown + "' Daily='1'/></Request>", false);
            Send(Schedule, "<Request Request='RemoveTask'><Task Id='" + unknown + "'/></Request>", false);
            XmlElement entry = (XmlElement)Assert.Single(Send(Schedule, "<Request Request='ListTasks'/>").SelectNodes("Task"));
            Assert.Equal(id, entry.GetAttribute("Id"));
            Assert.False(entry.HasAttribute("Daily"));
        }
    }

    public class ScheduleAtWorkTests : SchedulerTest
    {
        [Fact]
        public void EntryCoveringNowStartsTheTaskDependencyFirst()
        {
            CreateGraphs("Enc", "Src");
            CreateTask("News", "Enc", "Src");
            Send("<Task Task='News'/>", "<Request Request='SetGraphDependencies' Graph='Enc' Server='Local'><Dependecy Graph='Src' Server='Local'/></Request>");
            // The window runs from an hour ago to an hour from now, so it covers the present.
            ScheduleTask("News", "StartTime='" + Time(DateTime.Now.AddHours(-1)) + "' StopTime='" + Time(DateTime.Now.AddHours(1)) + "'");

            WaitFor(() => GraphState("Enc") == "Running" && GraphState("Src") == "Running");
            Assert.Equal("Running", TaskState("News"));
            Assert.Equal(new[] { "Src", "Enc" }, StandInGraphs().Select(g => g.Name));
            Assert.All(StandInGraphs(), g => Assert.Equal("Running", g.State));
        }

        [Fact]
        public void WindowsAroundNowStartAndPassedWindowDoesNot()
        {
            CreateTask("Passed");
            CreateTask("Daily");
            CreateTask("Weekday");
            CreateTask("Overnight");
            CreateTask("OvernightWeekday");
            DateTime now = DateTime.Now;
            // Passed ended an hour ago, so it must stay Stopped.
            ScheduleTask("Passed", "StartTime='" + Time(now.AddHours(-2)) + "' StopTime='" + Time(now.AddHours(-1)) + "'");
            // Daily from a minute ago until two minutes ago: wraps midnight and leaves out only that minute.
            ScheduleTask("Daily", "Daily='1' StartTime='" + Time(now.AddMinutes(-1)) + "' StopTime='" + Time(now.AddMinutes(-2)) + "'");
            // Weekday names today and spans from midnight to the last tick before the next
            // midnight, so any moment of today falls inside.
            ScheduleTask("Weekday", "", "<TaskTimeDesc DayOfWeek='" + now.DayOfWeek + "' StartTime='" + Time(now.Date) + "' StopTime='" + Time(now.Date.AddDays(1).AddTicks(-1)) + "'/>");
            // The same windows with the stop dated the next day still wrap midnight.
            string overnight = "StartTime='" + Time(now.AddMinutes(-1)) + "' StopTime='" + Time(now.AddDays(1).AddMinutes(-2)) + "'";
            ScheduleTask("Overnight", "Daily='1' " + overnight);
            // The day is taken from a minute ago, when the window opened. At 00:00:30 on a Tuesday
            // that gives Monday, the day the window began.
            ScheduleTask("OvernightWeekday", "", "<TaskTimeDesc DayOfWeek='" + now.AddMinutes(-1).DayOfWeek + "' " + overnight + "/>");

            WaitFor(() => TaskState("Daily") == "Running" && TaskState("Weekday") == "Running"
                && TaskState("Overnight") == "Running" && TaskState("OvernightWeekday") == "Running");
            Assert.Equal("Stopped", TaskState("Passed"));
        }

        [Fact]
        public void RemovingTheEntryStopsTheTaskAndDeletesItsGraphs()
        {
            CreateGraphs("Enc");
            CreateTask("News", "Enc");
            string id = ScheduleTask("News");
            WaitFor(() => GraphState("Enc") == "Running");
            Guid graphId = Assert.Single(StandInGraphs()).Id;

            Send("<Schedule/>", "<Request Request='RemoveTask'><Task Id='" + id + "'/></Request>");
            WaitFor(() => TaskState("News") == "Stopped" && GraphState("Enc") == "Stopped");
            Assert.Empty(StandInGraphs());
            Assert.Single(Calls("Request=\"DeleteGraph\" Id=\"" + graphId + "\""));
        }
    }
}
