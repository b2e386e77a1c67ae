/*
 * Hosts one shared service instance that takes concurrent calls, tracks client sessions and routes
 * XML requests to graph servers, tasks, the schedule or its own task and server commands. The
 * constructor reads the server list from servers.xml in the application base directory, restores
 * saved state, then starts a background thread. That thread waits until every server reports
 * ready, starts the Schedule, and afterwards drops expired sessions about once a second, telling
 * each server about them. The session list is guarded by locking on itself and the task list by
 * ModificationLock. State is saved after each task change and on Stop, alternating between two
 * configuration files: loading reads the newer file and saving overwrites the older one.
 */
using System;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Globalization;
using Microsoft.Win32;
using Read64bitRegistryFrom32bitApp;

namespace SLGraphScheduler
{
    /// <summary>
    /// One instance serves all calls and calls may run in parallel, which is why session and task
    /// state is guarded by locks.
    /// </summary>
    [ServiceBehavior(
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single)]
    public class SLGraphScheduler : ISLGraphScheduler
    {
        private const Int32 MinSavingInterval = 60;
        /// <summary>
        /// Assigned only in the constructor, and stays null if reading servers.xml throws, hence
        /// the null checks before each use.
        /// </summary>
        private GraphServer[] _servers;
        private List<Session> _sessions;
        /// <summary>
        /// The two alternating state files: index 0 is configuration_a.xml and index 1 is
        /// configuration_b.xml. See GetLastCfgFile and GetFirstCfgFile.
        /// </summary>
        private String[] _schedulerCfgFiles;
        /// <summary>
        /// Volatile so the checking thread sees Stop clearing it without taking a lock.
        /// </summary>
        private volatile bool _bCheck = true;

        internal Schedule Schedule { get; }
        /// <summary>
        /// Guards TaskList and is held while state is gathered for saving. Monitor locks are
        /// reentrant, so SetModified can take it again from inside CreateTask and DeleteTask.
        /// </summary>
        public object ModificationLock { get; }
        private List<Task> TaskList { get; }
        private String ConfigDirectory { get; set; }

        private Boolean BCheck
        {
            get { return _bCheck; }
            set { _bCheck = value; }
        }

        /// <summary>
        /// Auto-reset event that Stop sets, so the checking thread wakes from its 100 ms or 1 s
        /// wait at once instead of waiting out the timeout.
        /// </summary>
        private EventWaitHandle StopCheckEvent { get; } = new AutoResetEvent(false);
        private Thread CheckingThread { get; }

        public SLGraphScheduler()
        {
            Schedule = new Schedule(this);
            TaskList = new List<Task>();
            _sessions = new List<Session>();
            ModificationLock = new Object();

            Trace.WriteLine("SLGraphScheduler::SLGraphScheduler() in");

            String serverId = "";
            try
            {
                String wkDir = AppDomain.CurrentDomain.BaseDirectory;

                // The registry value Id identifies this scheduler to each GraphServer. When it is
                // missing, GetValue returns null, ToString throws, and the empty catch leaves
                // serverId empty, so a new GUID is generated and stored for later starts.
                var key = Registry.LocalMachine.CreateSubKey("Software\\PrivaDor-NSK\\SLGraphScheduler");
                try
                {
                    serverId = key.GetValue("Id").ToString();
                }
                catch { }
                if (serverId == null || String.IsNullOrEmpty(serverId))
                {
                    Guid guid = Guid.NewGuid();
                    serverId = guid.ToString();
                    key.SetValue("Id", serverId);
                }
                key.Close();

                try
                {
                    // Reads the settings directory from the 64-bit registry view. If the read or
                    // the directory creation throws, the state files fall back to the application
                    // base directory.
                    ConfigDirectory = RegistryWOW6432.GetRegKey64(RegHive.HKEY_LOCAL_MACHINE,
                        "Software\\PrivaDor-NSK\\SLCommon",
                        "SettingsDir");

                    if (!Directory.Exists(ConfigDirectory))
                        Directory.CreateDirectory(ConfigDirectory);
                }
                catch
                {
                    ConfigDirectory = wkDir;
                }
                Trace.WriteLine(String.Format("SLGraphScheduler::SLGraphScheduler _configDirectory = '{0}'", ConfigDirectory));
                
                List<GraphServer> servers = new List<GraphServer>();
                XmlDocument xmlConfDoc = new XmlDocument();

                _schedulerCfgFiles = new [] {
                    Path.Combine(ConfigDirectory, "configuration_a.xml"),
                    Path.Combine(ConfigDirectory, "configuration_b.xml") 
                };

                // Expects a root GraphScheduler element whose Server children carry Name and
                // Address. OperationTimeout is optional and is passed as an empty string when
                // absent. Server elements lacking Name or Address are skipped.
                xmlConfDoc.Load(Path.Combine(wkDir, "servers.xml"));
                foreach (var x in xmlConfDoc.ChildNodes)
                {
                    XmlElement xml = x as XmlElement;
                    if (xml != null && xml.Name == "GraphScheduler")
                    {
                        foreach (XmlElement s in xml.ChildNodes)
                        {
                            if (s.Name == "Server")
                            {
                                XmlAttribute attrName = XmlHelper.GetAttributeByName(s, "Name");
                                XmlAttribute attrAddress = XmlHelper.GetAttributeByName(s, "Address");
                                XmlAttribute attrOperationTimeout = XmlHelper.GetAttributeByName(s, "OperationTimeout");
                                if (attrName != null && attrAddress != null)
                                    servers.Add(new GraphServer(attrName.Value, attrAddress.Value, serverId,
                                            attrOperationTimeout?.Value ?? String.Empty, this));
                            }
                        }
                    }
                }
                _servers = servers.ToArray();
            }
            catch (Exception ex)
            {
                // A failure here leaves _servers null and possibly _schedulerCfgFiles unset, yet
                // construction still goes on to LoadState and the checking thread.
                Trace.WriteLine(String.Format("SLGraphScheduler::SLGraphScheduler exception: {0}", ex.Message));
            }
            // Runs before the checking thread starts, so that thread begins with the loaded
            // servers, tasks and schedule.
            LoadState();

            BCheck = true;
            CheckingThread = new Thread(CheckingThreadFunc);
            // The instance is passed as the thread argument and cast back in CheckingThreadFunc.
            CheckingThread.Start(this);
            
            Log("", "State Changed", "Scheduler was started.");
            
            Trace.WriteLine("SLGraphScheduler::SLGraphScheduler() out");
        }

        /// <summary>
        /// Only traces the message; source and type become part of the text and nothing is stored.
        /// </summary>
        public void Log(string source, string type, string message)
        {
            Trace.WriteLine(String.Format("SLGraphScheduler::Log {0} {1}: {2}", source, type, message));
        }

        /// <summary>
        /// Stops servers and the schedule first, then ends the checking loop. It then takes a state
        /// snapshot under ModificationLock and writes it after the lock is released, so the file
        /// I/O does not hold the lock.
        /// </summary>
        public void Stop()
        {
            if (_servers != null)
            {
                for (int i = 0; i < _servers.Length; i++)
                    _servers[i].Stop();
            }
            
            Schedule.Stop();
            
            BCheck = false;

            StopCheckEvent.Set();

            XmlDocument xml = null;
            lock (ModificationLock)
            {
                xml = GetState();
            }
            if (xml != null)
                SaveState(xml);
        }
        /// <summary>
        /// Gathers state under ModificationLock and writes the file after releasing it. A null
        /// document from GetState means the snapshot failed, and nothing is written.
        /// </summary>
        public void SetModified()
        {
            XmlDocument xml = null;
            lock (ModificationLock)
            {
                xml = GetState();
            }
            if (xml != null)
                SaveState(xml);
        }

        /// <summary>
        /// Returns the live task list itself, with no copy and no lock.
        /// </summary>
        public IEnumerable<Task> GetEnumerable()
        {
            return TaskList;
        }

        /// <summary>
        /// Picks the file to load: the one with the later SavingTime when both exist, otherwise
        /// whichever exists, defaulting to configuration_a.xml. A future SavingTime, a missing
        /// attribute or an unreadable file leaves that file's date at zero, ranking it oldest.
        /// Example: a saved at 10:00 and b at 10:05 gives b, while equal dates give a.
        /// </summary>
        private String GetLastCfgFile()
        {
            String file = _schedulerCfgFiles[0];
            try
            {
                bool[] exist = {
                    File.Exists(_schedulerCfgFiles[0]),
                    File.Exists(_schedulerCfgFiles[1])
                };
                if (exist[0] && exist[1])
                {
                    DateTime[] date = { new DateTime(0L), new DateTime(0L) };
                    XmlDocument xmlDoc = new XmlDocument();
                    
                    for (int i = 0; i < 2; i++)
                    {
                        try
                        {
                            xmlDoc.Load(_schedulerCfgFiles[i]);
                            foreach(XmlNode x in xmlDoc.ChildNodes)
                            {
                                if (x.NodeType != XmlNodeType.Element || x.Name != "Configuration")
                                    continue;

                                DateTime dt = DateTime.FromBinary(
                                    Convert.ToInt64(
                                        XmlHelper.GetAttributeByName(x, "SavingTime").Value, CultureInfo.InvariantCulture));
                                // Only a SavingTime earlier than now is accepted; a future one
                                // keeps the zero date.
                                if (dt < DateTime.Now)
                                    date[i] = dt;
                            }
                        }
                        catch { }
                    }
                    
                    if (date[0] < date[1])
                        file = _schedulerCfgFiles[1];
                    else
                        file = _schedulerCfgFiles[0];
                }
                else if (exist[1])
                    file = _schedulerCfgFiles[1];
            }
            catch
            {
            }
            return file;
        }

        /// <summary>
        /// Picks the file to overwrite on save, the opposite of GetLastCfgFile, so the newest saved
        /// copy is left untouched. A missing file is chosen first (a before b); otherwise the one
        /// with the earlier SavingTime wins. Example: a at 10:00 and b at 10:05 gives a; only a
        /// existing gives b; equal dates give a.
        /// </summary>
        private String GetFirstCfgFile()
        {
            String file = _schedulerCfgFiles[0];
            try
            {
                if (!File.Exists(_schedulerCfgFiles[0]))
                {
                    file = _schedulerCfgFiles[0];
                }
                else if (!File.Exists(_schedulerCfgFiles[1]))
                {
                    file = _schedulerCfgFiles[1];
                }
                else
                {
                    DateTime[] date = { new DateTime(0L), new DateTime(0L) };
                    XmlDocument xmlDoc = new XmlDocument();

                    for (int i = 0; i < 2; i++)
                    {
                        try
                        {
                            xmlDoc.Load(_schedulerCfgFiles[i]);
                            foreach (XmlNode x in xmlDoc.ChildNodes)
                            {
                                if (x.NodeType != XmlNodeType.Element || x.Name != "Configuration")
                                    continue;

                                DateTime dt = DateTime.FromBinary(
                                    Convert.ToInt64(
                                        XmlHelper.GetAttributeByName(x, "SavingTime").Value, CultureInfo.InvariantCulture));
                                if (dt < DateTime.Now)
                                    date[i] = dt;
                            }
                        }
                        catch { }
                    }

                    if (date[0] > date[1])
                        file = _schedulerCfgFiles[1];
                    else
                        file = _schedulerCfgFiles[0];
                }
            }
            catch
            {
            }
            return file;
        }

        /// <summary>
        /// Reads only the first Configuration element and, within it, the first Servers, Tasks and
        /// Schedule elements. Any exception is traced, and whatever was loaded before it stays in
        /// place.
        /// </summary>
        private void LoadState()
        {
            try
            {
                Trace.WriteLine("SLGraphScheduler::LoadState() in");

                XmlDocument xmlConfDoc = new XmlDocument();
                xmlConfDoc.Load(GetLastCfgFile());
                foreach (var xml in xmlConfDoc.ChildNodes)
                {
                    var elementXml = xml as XmlElement;
                    if (elementXml != null && elementXml.Name == "Configuration")
                    {
                        foreach (var s in elementXml.ChildNodes)
                        {
                            var xmls = s as XmlElement;
                            if (xmls != null && xmls.Name == "Servers")
                            {
                                foreach (var o in xmls.ChildNodes)
                                {
                                    var xmlsv = o as XmlElement;
                                    if (xmlsv == null || xmlsv.Name != "Server")
                                        continue;

                                    XmlAttribute attrName = XmlHelper.GetAttributeByName(xmlsv, "Name");
                                    if (attrName == null)
                                        continue;

                                    // Saved state is applied only to servers listed in
                                    // servers.xml; entries for other names are dropped.
                                    GraphServer server = GetServerByName(attrName.Value);
                                    if (server != null)
                                        server.LoadState(xmlsv);
                                }

                                break;
                            }
                        }
                        foreach (var t in elementXml.ChildNodes)
                        {
                            var xmlt = t as XmlElement;
                            if (xmlt != null && xmlt.Name == "Tasks")
                            {
                                foreach (var o in xmlt.ChildNodes)
                                {
                                    var xmlto = o as XmlElement;
                                    if (xmlto == null || xmlto.Name != "Task")
                                        continue;

                                    XmlAttribute attrName = XmlHelper.GetAttributeByName(xmlto, "Name");
                                    if (attrName == null)
                                        continue;

                                    // Each named Task element becomes a new task appended in file
                                    // order; unnamed ones were skipped above.
                                    Task task = new Task(attrName.Value, this);
                                    task.LoadState(xmlto);
                                    TaskList.Add(task);
                                }
                                
                                break;
                            }
                        }

                        foreach (var n in elementXml.ChildNodes)
                        {
                            var xmlt = n as XmlElement;
                            if (xmlt != null && xmlt.Name == "Schedule")
                            {
                                Schedule.LoadState(xmlt);
                                break;
                            }
                        }

                        break;
                    }
                }
                Trace.WriteLine("SLGraphScheduler::LoadState() out");
            }
            catch(Exception ex)
            {
                Trace.WriteLine(String.Format("SLGraphScheduler::LoadState() exception: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Builds the document LoadState reads: a Configuration root stamped with the current time
        /// as SavingTime, followed by Tasks, Servers and Schedule children. Any exception yields
        /// null, which the callers and SaveState treat as nothing to save.
        /// </summary>
        private XmlDocument GetState()
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                XmlNode xmlState = xml.AppendChild(xml.CreateElement("Configuration"));
                XmlHelper.AppendAttribute(xmlState, "SavingTime", DateTime.Now.ToBinary().ToString(CultureInfo.InvariantCulture));
                XmlNode xmlTasks = xmlState.AppendChild(xml.CreateElement("Tasks"));
                foreach (Task task in TaskList)
                {
                    XmlNode xmlTask = xmlTasks.AppendChild(xml.CreateElement("Task"));
                    task.SaveState(xmlTask);
                }
                XmlNode xmls = xmlState.AppendChild(xml.CreateElement("Servers"));
                if (_servers != null)
                {
                    for (int i = 0; i < _servers.Length; i++)
                    {
                        XmlNode xmlServer = xmls.AppendChild(xml.CreateElement("Server"));
                        _servers[i].SaveState(xmlServer);
                    }
                }
                XmlNode xmlSchedule = xmlState.AppendChild(xml.CreateElement("Schedule"));
                Schedule.SaveState(xmlSchedule);

                return xml;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Writes to the older or missing file chosen by GetFirstCfgFile, re-creating the settings
        /// directory if it has gone. Failures are only traced.
        /// </summary>
        private void SaveState(XmlDocument xmlDoc)
        {
            try
            {
                if (xmlDoc != null)
                {
                    String file = GetFirstCfgFile();
                    if (!Directory.Exists(ConfigDirectory))
                        Directory.CreateDirectory(ConfigDirectory);
                    Trace.WriteLine(String.Format("SLGraphScheduler::SaveState _configDirectory = '{0}', cfgFile = {1}", ConfigDirectory, file));
                    xmlDoc.Save(file);
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(String.Format("SLGraphScheduler::SaveState exception = '{0}'", ex.Message));
            }
        }

        /// <summary>
        /// Thread entry point. Exceptions are caught and traced, since an unhandled exception on a
        /// thread would end the process.
        /// </summary>
        private static void CheckingThreadFunc(object obj)
        {
            try
            {
                SLGraphScheduler slgs = obj as SLGraphScheduler;

                if (slgs == null)
                    return;

                slgs.CheckingLoop();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("SLGraphScheduler::CheckingThreadFunc() exception: {0}", ex.Message));
            }

        }

        /// <summary>
        /// Polls every 100 ms until every server is ready, then starts the Schedule once; with no
        /// servers loaded it is ready on the first pass. Readiness is traced on the first pass and
        /// then after gaps over 10 s, at most 6 times, plus once when ready. If Stop clears BCheck
        /// first, the Schedule is never started.
        /// </summary>
        private void WaitServers()
        {
            DateTime ct0 = DateTime.Now;
            bool first = true;
            int count = 0;
            while (BCheck)
            {
                bool ready = true;
                if (_servers != null)
                {
                    for (int i = 0; i < _servers.Length; i++)
                    {
                        if (!_servers[i].IsReady)
                        {
                            ready = false;
                            break;
                        }
                    }
                }
                if (count < 6 && (first || (DateTime.Now - ct0).TotalSeconds > 10))
                {
                    Trace.WriteLine(
                                String.Format("SLGraphScheduler::WaitServers() {0}", ready) );
                    ct0 = DateTime.Now;
                    first = false;
                    count++;
                }

                if (ready)
                {
                    Trace.WriteLine(
                                String.Format("SLGraphScheduler::WaitServers() {0}", ready));
                    Schedule.Start();
                    break;
                }

                // WaitOne returns early when Stop sets the event, and the loop condition then ends
                // the wait.
                StopCheckEvent.WaitOne(100, false);
            }
        }

        /// <summary>
        /// Runs after WaitServers returns and repeats about once a second until Stop. Expired
        /// sessions are removed under the session lock, and servers are notified after it is
        /// released, each server receiving every expired session.
        /// </summary>
        private void CheckingLoop()
        {
            try
            {
                // Reused across passes and cleared at the top of each one.
                List<Session> expiredSessions = new List<Session>();

                WaitServers();
                Trace.WriteLine(
                            "SLGraphScheduler::CheckingLoop()");
                while (BCheck)
                {
                    expiredSessions.Clear();

                    lock (_sessions)
                    {
                        foreach (Session session in _sessions)
                        {
                            if (!session.IsStillAlive())
                                expiredSessions.Add(session);
                        }

                        foreach (Session sessionToRemove in expiredSessions)
                            _sessions.Remove(sessionToRemove);
                    }
                    
                    if (_servers != null)
                    {
                        for (int i = 0; i < _servers.Length; i++)
                        {
                            foreach (Session expiredSession in expiredSessions)
                                _servers[i].OnSessionClosed(expiredSession);
                        }
                    }
                    
                    StopCheckEvent.WaitOne(1000, false);    
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(String.Format("SLGraphScheduler::CheckingLoop() exception: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Creates a session from secondsToDeath and registers it under the session lock; the
        /// checking loop removes it once IsStillAlive returns false. On failure the id stays
        /// Guid.Empty and the result is false.
        /// </summary>
        public bool OpenSession(out Guid sessionId, int secondsToDeath)
        {
            sessionId = Guid.Empty;
            try
            {
                lock (_sessions)
                {
                    Session session = new Session(secondsToDeath);
                    sessionId = session.Id;
                    _sessions.Add(session);
                    Trace.WriteLine(
                        String.Format("{0}.{1}.OpenSession({2}): Ok", GetType().Namespace, GetType().Name, sessionId));
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false for an unknown id. Otherwise it removes the session and notifies each
        /// server outside the session lock, the same notification the checking loop sends on
        /// expiry.
        /// </summary>
        public bool CloseSession(Guid sessionId)
        {
            try
            {
                Session session = null;
                lock (_sessions)
                {
                    session = GetSessionById(sessionId);

                    Trace.WriteLine(
                        String.Format("{0}.{1}.CloseSession({2}): {3}", GetType().Namespace, GetType().Name, sessionId, session != null ? "Ok" : "Not Found"));

                    if (session == null)
                        return false;
                    _sessions.Remove(session);
                }

                if (_servers != null)
                {
                    for (int i = 0; i < _servers.Length; i++)
                        _servers[i].OnSessionClosed(session);
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Forwards secondsToDeath to the session's UpdateDeathTime. Returns false, with a trace,
        /// when the id is unknown or an exception occurs.
        /// </summary>
        public bool UpdateSessionState(Guid sessionId, int secondsToDeath)
        {
            try
            {
                lock (_sessions)
                {
                    Session session = GetSessionById(sessionId);

                    if (session == null)
                    {
                        Trace.WriteLine(
                        String.Format("{0}.{1}.UpdateSessionState({2}) NOT present", GetType().Namespace, GetType().Name, sessionId));
                        return false;
                    }
                    session.UpdateDeathTime(secondsToDeath);
                }
                return true;
            }
            catch
            {
            }
            Trace.WriteLine(
                String.Format("{0}.{1}.UpdateSessionState({2}) NOT present (Exception)", GetType().Namespace, GetType().Name, sessionId));
            return false;
        }

        /// <summary>
        /// Serves only callers with a live session id, and obj is XML whose element picks the
        /// handler. A Server attribute sends the call to that server, a Task element to the task
        /// named by its Task attribute, and a Schedule element to the Schedule. A GraphScheduler
        /// element goes to ListTasks, CreateTask, DeleteTask or ListServers, chosen by the Request
        /// attribute of the first Request element in request. Unknown targets and exceptions return
        /// false.
        /// </summary>
        public bool ProcessRequest(Guid sessionId, string obj, String request, out String result)
        {
            result = "";
            try
            {
                lock (_sessions)
                {
                    if (GetSessionById(sessionId) == null)
                        return false;
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(obj);
                
                foreach (var xml in xmlDoc.ChildNodes)
                {
                    XmlElement xmle = xml as XmlElement;
                    if (xmle == null || xmle.NodeType != XmlNodeType.Element)
                        continue;

                    XmlAttribute attrServer = XmlHelper.GetAttributeByName(xmle, "Server");
                    // A Server attribute takes priority over the element name.
                    if (attrServer != null)
                    {
                        GraphServer server = GetServerByName(attrServer.Value);
                        if (server == null)
                            return false;
                        return server.ProcessRequest(sessionId, xmle, request, out result);
                    }
                    if (xmle.Name == "Task")
                    {
                        XmlAttribute attrTask = XmlHelper.GetAttributeByName(xmle, "Task");
                        if (attrTask == null)
                            return false;

                        Task task;
                        // The task is looked up under ModificationLock, but its request runs after
                        // the lock is released.
                        lock (ModificationLock)
                            task = GetTaskByName(attrTask.Value);
                        if (task == null)
                            return false;
                        return task.ProcessRequest(xmle, request, out result);
                    }
                    if (xmle.Name == "Schedule")
                        return Schedule.ProcessRequest(xmle, request, out result);

                    // GraphScheduler request
                    XmlDocument xIn = new XmlDocument();
                    XmlDocument xOut = new XmlDocument();
                    
                    XmlNode xOutNode = xOut.AppendChild(xOut.CreateElement("Result"));

                    if (xmle.Name == "GraphScheduler")
                    {
                        // request is parsed here only for GraphScheduler targets; the other
                        // handlers receive it as the raw string.
                        xIn.LoadXml(request);
                        foreach (var x in xIn.ChildNodes)
                        {
                            XmlElement xe = x as XmlElement;
                            if (xe == null || xe.NodeType != XmlNodeType.Element || xe.Name != "Request")
                                continue;

                            XmlAttribute attrRequest = XmlHelper.GetAttributeByName(xe, "Request");
                            if (attrRequest == null)
                            {
                                XmlHelper.AddErrorDescription(xOutNode, MessageCodes.InvalidRequest, "Request type is invalid.");
                                return false;
                            }
                            Boolean bRes = false;
                            // Request names are matched case-sensitively, and any other value
                            // returns false without building a result.
                            if (attrRequest.Value == "ListTasks")
                                bRes = ListTasks(xOutNode);
                            else if (attrRequest.Value == "CreateTask")
                                bRes = CreateTask(xe, xOutNode);
                            else if (attrRequest.Value == "DeleteTask")
                                bRes = DeleteTask(xe);
                            else if (attrRequest.Value == "ListServers")
                                bRes = ListServers(xOutNode);
                            else
                                return false;

                            // save result
                            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
                            {
                                // The Result document is returned even when the handler reported
                                // false. DeleteTask adds nothing, so its result is an empty Result
                                // element.
                                xOut.Save(sw);
                                result = sw.ToString();
                            }
                            return bRes;
                        }
                    }
                }
                return false;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Adds one Server element per configured server, filled by that server's Save. With no
        /// servers it returns true and an empty result.
        /// </summary>
        private Boolean ListServers(XmlNode xmlResult)
        {
            lock (ModificationLock)
            {
                if (_servers == null || _servers.Length <= 0)
                    return true;

                for (int i = 0; i < _servers.Length; i++)
                {
                    XmlNode xmlTask = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Server"));
                    _servers[i].Save(xmlTask);
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the task out of the schedule, stops it if it is running, and clears each of its
        /// graphs' Task reference, then removes it and saves state. A missing or unknown Name
        /// returns false with nothing changed.
        /// </summary>
        private Boolean DeleteTask(XmlNode xmlRequest)
        {
            lock (ModificationLock)
            {
                XmlAttribute attrName = XmlHelper.GetAttributeByName(xmlRequest, "Name");
                if (attrName == null)
                    return false;

                Task task = GetTaskByName(attrName.Value);
                if (task == null)
                    return false;

                Schedule.RemoveAllTasks(task);
                if (task.State == TaskState.Running)
                    task.Stop();

                foreach (Graph graph in task.GraphList)
                    graph.Task = null;

                TaskList.Remove(task);

                SetModified();
            }
            return true;
        }

        /// <summary>
        /// Rejects a missing Name or one already in use. Otherwise it adds a new task, echoes its
        /// Name in the result and saves state.
        /// </summary>
        private Boolean CreateTask(XmlNode xmlRequest, XmlNode xmlResult)
        {
            lock (ModificationLock)
            {
                XmlAttribute attrName = XmlHelper.GetAttributeByName(xmlRequest, "Name");
                if (attrName == null)
                    return false;
                if (GetTaskByName(attrName.Value) != null)
                    return false;

                Task task = new Task(attrName.Value, this);
                TaskList.Add(task);

                XmlHelper.AppendAttribute(xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Task")),
                        "Name", task.Name);
                
                SetModified();
            }
            return true;
        }

        /// <summary>
        /// Reports each task with State Running, or Stopped for any other TaskState.
        /// </summary>
        private Boolean ListTasks(XmlNode xmlResult)
        {
            lock (ModificationLock)
            {
                foreach (Task task in TaskList)
                {
                    XmlNode xmlTask = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Task"));
                    XmlHelper.AppendAttribute(xmlTask, "Name", task.Name);
                    if (task.State == TaskState.Running)
                        XmlHelper.AppendAttribute(xmlTask, "State", "Running");
                    else
                        XmlHelper.AppendAttribute(xmlTask, "State", "Stopped");
                }
            }
            return true;
        }

        /// <summary>
        /// Linear search; every call in this class holds the _sessions lock around it.
        /// </summary>
        private Session GetSessionById(Guid id)
        {
            foreach (Session session in _sessions)
            {
                if (session.Id == id)
                    return session;
            }
            return null;
        }
        
        /// <summary>
        /// Returns the first task whose name matches exactly, or null. The calls in this class hold
        /// ModificationLock.
        /// </summary>
        internal Task GetTaskByName(String name)
        {
            foreach (Task task in TaskList)
            {
                if (task.Name == name)
                    return task;
            }
            return null;
        }

        /// <summary>
        /// Reads _servers without a lock, since it is assigned only in the constructor. With
        /// duplicate names, the first matching server wins.
        /// </summary>
        internal GraphServer GetServerByName(String name)
        {
            if (_servers == null)
                return null;

            for (int i = 0; i < _servers.Length; i++)
            {
                if (_servers[i].Name == name)
                    return _servers[i];
            }
            return null;
        }
    }
}
