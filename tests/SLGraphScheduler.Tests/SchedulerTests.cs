using System;
using System.IO;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SLGraphScheduler.Tests
{
    public class SchedulerTests : IDisposable
    {
        readonly SLGraphScheduler scheduler;
        readonly Guid session;

        public SchedulerTests()
        {
            foreach (string name in new[] { "configuration_a.xml", "configuration_b.xml" })
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
            scheduler = new SLGraphScheduler();
            Assert.True(scheduler.OpenSession(out session, 60));
        }

        public void Dispose()
        {
            scheduler.Stop();
        }

        XmlElement Send(string obj, string request, bool expected = true)
        {
            string result;
            Assert.Equal(expected, scheduler.ProcessRequest(session, obj, request, out result));
            if (string.IsNullOrEmpty(result))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(result);
            return doc.DocumentElement;
        }

        [Fact]
        public void CreatedTaskIsListedStopped()
        {
            Send("<GraphScheduler/>", "<Request Request='CreateTask' Name='News'/>");
            XmlElement list = Send("<GraphScheduler/>", "<Request Request='ListTasks'/>");
            XmlElement task = (XmlElement)list.SelectSingleNode("Task[@Name='News']");
            Assert.Equal("Stopped", task.GetAttribute("State"));
        }
    }
}
