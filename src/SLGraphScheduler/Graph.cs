/*
 * Represents one scheduled graph whose configuration is stored as a serialized XML document rooted
 * at a Graph element, and drives that graph's lifecycle on a remote graph server through XML
 * request strings. ProcessRequest is the entry point. It answers log, configuration and rename
 * commands locally, and it forwards the rest either to the graph's live server instance, addressed
 * by GraphId, or to a named component object. BeginConfiguration moves the state from Stopped to
 * Configuration and EndConfiguration moves it back; Start moves it from Stopped to Running and
 * Stop moves it back. Each entry creates a server instance with CreateGraph, and each exit removes
 * it with DeleteGraph. UpdateState polls a running graph and marks it Error when the server does
 * not report Running. StateLock guards state changes and server round trips, and
 * Scheduler.ModificationLock guards the stored name and configuration; where both are needed,
 * ModificationLock is taken first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Diagnostics.CodeAnalysis;

namespace SLGraphScheduler
{
    /// <summary>
    /// Outcomes are reported as a bool plus MessageCodes entries in the graph's own log, and client
    /// requests also get error descriptions inside a Result element.
    /// </summary>
    internal class Graph
    {
        /// <summary>
        /// Builds a minimal configuration, a Graph element carrying only the Name attribute, so
        /// that later lookups of the Graph root in Configuration succeed.
        /// </summary>
        public Graph(string name, GraphServer server, SLGraphScheduler scheduler)
        {
            Name = name;
            Server = server;
            Scheduler = scheduler;

            XmlDocument xmlConfig = new XmlDocument();
            XmlNode root = xmlConfig.AppendChild(xmlConfig.CreateElement("Graph"));
            XmlHelper.AppendAttribute(root, "Name", name);

            Configuration = XmlHelper.WriteToString(xmlConfig);
        }

        /// <summary>
        /// Copies graphNode under a fresh Graph root. The name is taken from the parameter and is
        /// not read from or checked against any Name attribute inside graphNode.
        /// </summary>
        public Graph(string name, XmlNode graphNode, GraphServer server, SLGraphScheduler scheduler)
        {
            Name = name;
            Server = server;
            Scheduler = scheduler;

            XmlDocument xmlConfig = new XmlDocument();
            XmlNode root = xmlConfig.AppendChild(xmlConfig.CreateElement("Graph"));
            XmlHelper.CopyNode(root, graphNode);

            Configuration = XmlHelper.WriteToString(xmlConfig);
        }

        public string Name { get; private set; }
        public GraphServer Server { get; private set; }
        public Task Task { get; set; }
        public uint ProcessId { get; private set; }
        public SLGraphScheduler Scheduler { get; private set; }

        /// <summary>
        /// Per-graph event log, filled by the lifecycle methods and read back through the GetLog,
        /// ClearLog and GetLastLogTime requests.
        /// </summary>
        private GraphLog _log = new GraphLog(100);

        /// <summary>
        /// Request types addressed to the Graph object that are relayed to the graph's live server
        /// instance, matched ignoring case, once ProcessRequest has ruled out the types it handles
        /// itself. GetConfiguration is listed so that during Configuration the server's working
        /// copy answers instead of the stored one.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Performance is not issue here.")]
        private static string[] ForwardingRequests = {
            "ListLicences",
            "ListEncoders",
            "ListTitleEngines",
            "ListSplicers",
            "ListInputDevices",
            "AddInputDevice",
            "RemoveInputDevice",
            "ListOutputDevices",
            "AddOutputDevice",
            "RemoveOutputDevice",
            "ListLinks",
            "AddLink",
            "RemoveLink",
            "GetCPUUsage",
            "SetCPUUsage",
            "ParseProgram",
            "ListProgram",
            "BeginTransaction",
            "EndTransaction",
            "CancelTransaction",
            "ChangeInputProgram",
            "CheckChanges",
            "GetConfiguration",
        };

        /// <summary>
        /// Element names of component objects. A request whose recipient element matches one of
        /// these, ignoring case, is forwarded together with the recipient's whole owner document.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Performance is not issue here.")]
        private static string[] ComponentsTypes = {
            "InputDevice",
            "Program",
            "OutputDevice",
            "TitleEngine",
            "Encoder",
            "Splicer",
            "OutputProgram",
        };

        /// <summary>
        /// Other graphs this one depends on. SaveDependencies persists them as Dependecy child
        /// elements, and LoadDependencies rebuilds them.
        /// </summary>
        public List<Graph> GraphDependencies { get; } = new List<Graph>();


        /// <summary>
        /// Dispatches one client request and writes a serialized Result document into result on
        /// every return path. The request text must be well-formed XML; LoadXml throws on malformed
        /// text, and that exception is not caught here. xmlObj selects the recipient: a Graph
        /// element is handled by this object, a component element is forwarded, and anything else
        /// yields an InvalidRequest error.
        /// </summary>
        public bool ProcessRequest(Guid sessionId, XmlNode xmlObj, string request, out string result)
        {
            result = null;
            bool ok = false;

            XmlDocument xmlResult = new XmlDocument();
            XmlNode root = xmlResult.AppendChild(xmlResult.CreateElement("Result"));

            XmlDocument xmlRequest = new XmlDocument();
            xmlRequest.LoadXml(request);

            XmlNode xmlRequestCmd = XmlHelper.GetFirtsElementByName(xmlRequest.ChildNodes, "Request");
            if (xmlRequestCmd == null)
            {
                XmlHelper.AddErrorDescription(root, MessageCodes.InvalidRequest, "Request tag was not found.");
                result = XmlHelper.WriteToString(xmlResult);
                return false;
            }

            XmlAttribute xmlRequestType = XmlHelper.GetAttributeByName(xmlRequestCmd, "Request");
            if (xmlRequestType == null)
            {
                XmlHelper.AddErrorDescription(root, MessageCodes.InvalidRequest, "Request type is not set.");
                result = XmlHelper.WriteToString(xmlResult);
                return false;
            }

            // Names are compared ignoring case throughout, so graph, GRAPH and Graph all select
            // the local branch.
            if (string.Compare(xmlObj.Name, "Graph", true) == 0)
            {
                if (string.Compare(xmlRequestType.Value, "GetLog", true) == 0)
                {
                    ok = GetLog(xmlRequestCmd, root);
                }
                else if (string.Compare(xmlRequestType.Value, "ClearLog", true) == 0)
                {
                    ok = ClearLog();
                }
                else if (string.Compare(xmlRequestType.Value, "GetLastLogTime", true) == 0)
                {
                    ok = _log.GetLastLogTime(root);
                }
                else if (string.Compare(xmlRequestType.Value, "BeginConfiguration", true) == 0)
                {
                    ok = BeginConfiguration(sessionId, xmlRequestCmd, root);
                }
                else if (string.Compare(xmlRequestType.Value, "EndConfiguration", true) == 0)
                {
                    // Saving is optional. Any value other than True, ignoring case, or a missing
                    // attribute ends configuration without pulling the edited configuration back
                    // from the server.
                    XmlAttribute xmlSave = XmlHelper.GetAttributeByName(xmlRequestCmd, "Save");
                    if (xmlSave != null && string.Compare(xmlSave.Value, "True", true) == 0)
                    {
                        ok = EndConfiguration(true, root);
                    }
                    else
                    {
                        ok = EndConfiguration(false, root);
                    }
                }
                else if (string.Compare(xmlRequestType.Value, "Save", true) == 0)
                {
                    ok = Save(root);
                }
                else if (string.Compare(xmlRequestType.Value, "SetConfiguration", true) == 0)
                {
                    ok = SetConfiguration(xmlRequestCmd);
                }
                else if (string.Compare(xmlRequestType.Value, "GetConfiguration", true) == 0 && State != GraphState.Configuration)
                {
                    ok = GetConfiguration(root);
                }
                else
                {
                    // Example: a ListLinks request on a running graph is relayed with a Graph
                    // object carrying the current Id. An unlisted type such as GetFoo matches
                    // nothing, so ok is false and result holds an empty Result element.
                    ok = ForwardGraphRequest(request, xmlRequestType.Value, root);
                }

                result = XmlHelper.WriteToString(xmlResult);
                return ok;
            }
            else
            {
                bool rightType = false;

                foreach (string type in ComponentsTypes)
                {
                    if (string.Compare(xmlObj.Name, type, true) == 0)
                    {
                        rightType = true;
                        // The recipient's complete owner document is sent, not only xmlObj, so
                        // everything else in that document reaches the server as well.
                        ok = ForwardRequest(XmlHelper.WriteToString(xmlObj.OwnerDocument), request, root);
                        break;
                    }
                }

                if (!rightType)
                {
                    XmlHelper.AddErrorDescription(root, MessageCodes.InvalidRequest, "Recipient object type is invalid.");
                }
            }

            result = XmlHelper.WriteToString(xmlResult);
            return ok;
        }

        /// <summary>
        /// Relays the request only if its type is listed in ForwardingRequests, addressing the
        /// server instance by the current GraphId. An unlisted type returns false without adding
        /// any error description.
        /// </summary>
        private bool ForwardGraphRequest(string request, string requestType, XmlNode xmlResult)
        {
            foreach (string type in ForwardingRequests)
            {
                if (string.Compare(requestType, type, true) == 0)
                {
                    XmlDocument xmlObj = new XmlDocument();
                    XmlNode xmlRoot = xmlObj.AppendChild(xmlObj.CreateElement("Graph"));
                    XmlHelper.AppendAttribute(xmlRoot, "Id", GraphId.ToString());
                    return ForwardRequest(XmlHelper.WriteToString(xmlObj), request, xmlResult);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the stored copy. Only construction, SetConfiguration and SaveConfiguration
        /// change it.
        /// </summary>
        private bool GetConfiguration(XmlNode xmlResult)
        {
            XmlDocument xmlConfig = new XmlDocument();
            xmlConfig.LoadXml(Configuration);
            XmlNode xmlGraph = XmlHelper.GetFirtsElementByName(xmlConfig.ChildNodes, "Graph");
            if (xmlGraph != null)
            {
                XmlHelper.AppendNode(xmlResult, xmlGraph);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts either a Configuration attribute, which replaces the whole stored document and
        /// takes the name from it, or else a Name attribute, which renames the graph and patches
        /// the stored Graph element to match. Both paths need a Stopped graph and reject a name
        /// that Server already has for another graph. Every rejection is logged with
        /// GraphRenamingFailed, and nothing is added to the client's Result.
        /// </summary>
        private bool SetConfiguration(XmlNode xmlRequest)
        {
            // ModificationLock is taken before StateLock, as in EndConfiguration and the server's
            // checking thread, so the two cannot wait on each other.
            lock (Scheduler.ModificationLock)
            lock (StateLock)
            {
                if (State != GraphState.Stopped)
                {
                    _log.Add(MessageCodes.GraphNotStopped, null);
                    _log.Add(MessageCodes.GraphRenamingFailed, null);
                    return false;
                }

                XmlAttribute xmlConfiguration = XmlHelper.GetAttributeByName(xmlRequest, "Configuration");
                if (xmlConfiguration != null)
                {
                    lock (Scheduler.ModificationLock)
                    {
                        XmlDocument xmlConfig = new XmlDocument();
                        xmlConfig.LoadXml(xmlConfiguration.Value);
                        XmlNode xmlGraph = XmlHelper.GetFirtsElementByName(xmlConfig.ChildNodes, "Graph");
                        // The new name comes from the Name attribute of the supplied Graph
                        // element, so the supplied text must contain that element and attribute.
                        string name = XmlHelper.GetAttributeByName(xmlGraph, "Name").Value;

                        // As with Name, no other graph on the server may already use the new name.
                        if (string.Compare(name, Name, true) != 0 && Server.FindGraphByName(name) != null)
                        {
                            _log.Add(MessageCodes.InvalidRequest, "Graph with such name already exists.");
                            _log.Add(MessageCodes.GraphRenamingFailed, null);
                            return false;
                        }

                        // Name and Configuration are updated together while ModificationLock is
                        // held.
                        Name = name;
                        Configuration = xmlConfiguration.Value;
                        Scheduler.SetModified();
                    }
                    _log.Add(MessageCodes.GraphCfgChanged, null);
                    return true;
                }

                XmlAttribute xmlName = XmlHelper.GetAttributeByName(xmlRequest, "Name");
                if (xmlName == null || string.IsNullOrEmpty(xmlName.Value))
                {
                    _log.Add(MessageCodes.InvalidRequest, "Graph name is null or empty.");
                    _log.Add(MessageCodes.GraphRenamingFailed, null);
                    return false;
                }

                lock (Scheduler.ModificationLock)
                {
                    // The comparison ignores case, so renaming Main to MAIN counts as no change.
                    // Neither Name nor Configuration is touched, yet GraphRenamed is still logged
                    // and true is returned.
                    if (string.Compare(xmlName.Value, Name, true) != 0)
                    {
                        if (Server.FindGraphByName(xmlName.Value) != null)
                        {
                            _log.Add(MessageCodes.InvalidRequest, "Graph with such name already exists.");
                            _log.Add(MessageCodes.GraphRenamingFailed, null);
                            return false;
                        }

                        XmlDocument xmlConfig = new XmlDocument();
                        xmlConfig.LoadXml(Configuration);
                        XmlNode xmlGraph = XmlHelper.GetFirtsElementByName(xmlConfig.ChildNodes, "Graph");
                        // The new name is written onto the stored Graph element, and the whole
                        // document is then serialized back into Configuration.
                        XmlHelper.AppendAttribute(xmlGraph, "Name", xmlName.Value);

                        Configuration = XmlHelper.WriteToString(xmlConfig);
                        Name = xmlName.Value;
                        Scheduler.SetModified();
                    }
                }
                _log.Add(MessageCodes.GraphRenamed, null);
                return true;
            }
        }

        /// <summary>
        /// Holds StateLock for the whole server call, so the state transitions in this class wait
        /// until it returns. Only Stopped is rejected, so Running, Error and Configuration graphs
        /// all receive forwarded requests. The server's Result contents are merged into xmlResult
        /// whether or not the call succeeded.
        /// </summary>
        private bool ForwardRequest(string obj, string request, XmlNode xmlResult)
        {
            lock (StateLock)
            {
                if (State == GraphState.Stopped)
                {
                    XmlHelper.AddErrorDescription(xmlResult, MessageCodes.ForwardRequestFailed, "Graph is stopped.");
                    return false;
                }

                string result;
                bool ok = Server.SendRequest(out result, obj, request);
                CopyResult(xmlResult, result);

                return ok;
            }
        }

        /// <summary>
        /// Copies the Result element of a server answer into xmlResult. A null xmlResult, an empty
        /// answer or an answer without a Result element leaves xmlResult untouched. Unparsable text
        /// does the same, because its exception is swallowed.
        /// </summary>
        private static void CopyResult(XmlNode xmlResult, string result)
        {
            if (xmlResult != null && !string.IsNullOrEmpty(result))
            {
                try
                {
                    XmlDocument xmlAnsw = new XmlDocument();
                    xmlAnsw.LoadXml(result);
                    XmlNode ansRoot = XmlHelper.GetFirtsElementByName(xmlAnsw.ChildNodes, "Result");
                    if (ansRoot != null)
                    {
                        XmlHelper.CopyNode(xmlResult, ansRoot);
                    }
                }
                catch { }
            }
        }

        private bool ClearLog()
        {
            _log.Clear();
            return true;
        }
        
        /// <summary>
        /// Without StartTime the whole log is written. Otherwise StartTime must be the decimal
        /// Int64 form used by DateTime.FromBinary, and a non-numeric value throws out of
        /// ProcessRequest.
        /// </summary>
        private bool GetLog(XmlNode xmlRequest, XmlNode xmlResult)
        {
            XmlAttribute xmlStartTime = XmlHelper.GetAttributeByName(xmlRequest, "StartTime");
            if (xmlStartTime == null)
            {
                _log.Save(xmlResult);
            }
            else
            {
                _log.Save(xmlResult, DateTime.FromBinary(Convert.ToInt64(xmlStartTime.Value, CultureInfo.InvariantCulture)));
            }
            return true;
        }

        /// <summary>
        /// Moves a Stopped graph into Configuration by creating a server instance with the client's
        /// CreationPurpose. On success, GraphId and ProcessId point at that instance, and sessionId
        /// is kept as OwnerSessionId, which is assigned only here.
        /// </summary>
        private bool BeginConfiguration(Guid sessionId, XmlNode xmlRequest, XmlNode xmlResult)
        {
            lock (StateLock)
            {
                if (State != GraphState.Stopped)
                {
                    XmlHelper.AddErrorDescription(xmlResult, MessageCodes.GraphNotStopped, null);
                    _log.Add(MessageCodes.GraphNotStopped, null);
                    _log.Add(MessageCodes.ConfigurationStartFailed, null);
                    return false;
                }

                XmlAttribute xmlPurpose = XmlHelper.GetAttributeByName(xmlRequest, "CreationPurpose");
                if (xmlPurpose == null)
                {
                    XmlHelper.AddErrorDescription(xmlResult, MessageCodes.InvalidRequest, "Graph creation purpose is not set.");
                    _log.Add(MessageCodes.InvalidRequest, "Graph creation purpose is not set.");
                    _log.Add(MessageCodes.ConfigurationStartFailed, null);
                    return false;
                }

                if (!LoadGraphOnServer(xmlPurpose.Value, xmlResult))
                {
                    _log.Add(MessageCodes.ConfigurationStartFailed, null);
                    return false;
                }

                OwnerSessionId = sessionId;
                State = GraphState.Configuration;

                _log.Add(MessageCodes.ConfigurationStarted, null);

                return true;
            }
        }

        /// <summary>
        /// Leaves Configuration, optionally first pulling the edited configuration back from the
        /// server, then deletes the server instance. State becomes Stopped before saving, but
        /// SaveConfiguration still reaches the instance because DeleteGraph runs only afterwards;
        /// swapping those calls would query a deleted graph. The return value reflects the save
        /// alone, and xmlResult may be null.
        /// </summary>
        public bool EndConfiguration(bool saveConfiguration, XmlNode xmlResult)
        {
            lock (Scheduler.ModificationLock)
            lock (StateLock)
            {
                if (State != GraphState.Configuration)
                {
                    if (xmlResult != null)
                    {
                        XmlHelper.AddErrorDescription(xmlResult, MessageCodes.GraphNotConfiguring, null);
                    }

                    _log.Add(MessageCodes.GraphNotConfiguring, null);
                    _log.Add(MessageCodes.ConfigurationStopFailed, null);
                    return false;
                }

                State = GraphState.Stopped;
                bool ok = true;
                if (saveConfiguration)
                {
                    ok = SaveConfiguration(xmlResult);
                }

                DeleteGraph();
                _log.Add(MessageCodes.ConfigurationStopped, null);

                return ok;
            }
        }

        /// <summary>
        /// Hands the stored configuration to the client as a Graph child of xmlResult. It is read
        /// under ModificationLock, the lock that SetConfiguration and SaveConfiguration hold while
        /// changing it.
        /// </summary>
        private bool Save(XmlNode xmlResult)
        {
            XmlDocument xmlConfig = new XmlDocument();
            lock (Scheduler.ModificationLock)
            {
                xmlConfig.LoadXml(Configuration);
                XmlNode xmlGraph = XmlHelper.GetFirtsElementByName(xmlConfig.ChildNodes, "Graph");
                if (xmlGraph == null)
                {
                    XmlHelper.AddErrorDescription(xmlResult, MessageCodes.UnknownError, "Graph has no configuration.");
                    return false;
                }

                XmlNode node = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Graph"));
                XmlHelper.CopyNode(node, xmlGraph);
            }
            return true;
        }

        /// <summary>
        /// Asks the server instance identified by GraphId for its current configuration. If the
        /// answer holds Result and then Graph, a copy is stored under a new Graph root and
        /// Scheduler.SetModified is called. On a failed send, the raw answer is logged and merged
        /// into xmlResult; parse failures fall through the empty catch to the final
        /// ConfigurationSaveFailed entry. EndConfiguration calls this with both locks held, and
        /// re-entering ModificationLock is allowed because Monitor locks are reentrant.
        /// </summary>
        public bool SaveConfiguration(XmlNode xmlResult)
        {
            lock (Scheduler.ModificationLock)
            {
                XmlDocument xmlRequest = new XmlDocument();
                XmlNode xmlRoot = xmlRequest.AppendChild(xmlRequest.CreateElement("Request"));
                XmlHelper.AppendAttribute(xmlRoot, "Request", "GetConfiguration");

                XmlDocument xmlObj = new XmlDocument();
                XmlNode xmlGraph = xmlObj.AppendChild(xmlObj.CreateElement("Graph"));
                XmlHelper.AppendAttribute(xmlGraph, "Id", GraphId.ToString());

                string result;
                if (!Server.SendRequest(out result, XmlHelper.WriteToString(xmlObj), XmlHelper.WriteToString(xmlRequest)))
                {
                    CopyResult(xmlResult, result);

                    _log.Add(result);
                    _log.Add(MessageCodes.ConfigurationSaveFailed, null);
                    return false;
                }

                try
                {
                    xmlRequest.LoadXml(result);
                    XmlNode xmlAnswRoot = XmlHelper.GetFirtsElementByName(xmlRequest.ChildNodes, "Result");
                    if (xmlAnswRoot == null)
                    {
                        if (xmlResult != null)
                        {
                            XmlHelper.AddErrorDescription(xmlResult, MessageCodes.InvalidResult, "Result tag was not found.");
                        }
                        _log.Add(MessageCodes.InvalidResult, "Result tag was not found.");
                        _log.Add(MessageCodes.ConfigurationSaveFailed, null);
                        return false;
                    }
                    XmlNode ansGraph = XmlHelper.GetFirtsElementByName(xmlAnswRoot.ChildNodes, "Graph");
                    if (ansGraph == null)
                    {
                        if (xmlResult != null)
                        {
                            XmlHelper.AddErrorDescription(xmlResult, MessageCodes.InvalidResult, "Graph tag was not found.");
                        }
                        _log.Add(MessageCodes.InvalidResult, "Graph tag was not found.");
                        _log.Add(MessageCodes.ConfigurationSaveFailed, null);
                        return false;
                    }

                    XmlDocument xmlConfig = new XmlDocument();
                    XmlNode xmlGraphRoot = xmlConfig.AppendChild(xmlConfig.CreateElement("Graph"));
                    XmlHelper.CopyNode(xmlGraphRoot, ansGraph);

                    Configuration = XmlHelper.WriteToString(xmlConfig);
                    Scheduler.SetModified();

                    _log.Add(MessageCodes.ConfigurationSaved, null);

                    return true;
                }
                catch { }
            }
            _log.Add(MessageCodes.ConfigurationSaveFailed, null);
            return false;
        }

        /// <summary>
        /// Stops a Running or Error graph by deleting its server instance. State becomes Stopped
        /// before DeleteGraph runs, so it stays Stopped even when the delete fails and only
        /// GraphStoppingFailed is logged. The log note tells a stop after detected errors apart
        /// from a scheduled or manual one.
        /// </summary>
        internal bool Stop()
        {
            lock (StateLock)
            {
                if (State != GraphState.Running && State != GraphState.Error)
                {
                    _log.Add(MessageCodes.GraphNotRunning, null);
                    _log.Add(MessageCodes.GraphStoppingFailed, null);
                    return false;
                }

                GraphState prevState = State;
                State = GraphState.Stopped;
                bool ok = DeleteGraph();

                if (ok)
                {
                    _log.Add(MessageCodes.GraphStopped, prevState == GraphState.Error ? "Some errors detected." : "At Schedule/Manually.");
                }
                else
                {
                    _log.Add(MessageCodes.GraphStoppingFailed, null);
                }

                return ok;
            }
        }

        /// <summary>
        /// Asks the graph manager, addressed by Server.GraphMgrString, to delete the instance with
        /// the current GraphId, and logs the answer text on failure. It takes no lock itself; Stop
        /// and EndConfiguration call it while holding StateLock.
        /// </summary>
        public bool DeleteGraph()
        {
            XmlDocument xmlReq = new XmlDocument();
            XmlNode xmlRoot = xmlReq.AppendChild(xmlReq.CreateElement("Request"));
            XmlHelper.AppendAttribute(xmlRoot, "Request", "DeleteGraph");
            XmlHelper.AppendAttribute(xmlRoot, "Id", GraphId.ToString());

            string ans;
            bool ok = Server.SendRequest(out ans, Server.GraphMgrString, XmlHelper.WriteToString(xmlReq));

            if (!ok)
            {
                _log.Add(ans);
            }

            return ok;
        }

        /// <summary>
        /// Returning true for an already Running graph makes repeated starts harmless. Error and
        /// Configuration are refused, so an Error graph has to go through Stop before it can start
        /// again.
        /// </summary>
        internal bool Start()
        {
            lock (StateLock)
            {
                if (State == GraphState.Running)
                {
                    return true;
                }

                if (State != GraphState.Stopped)
                {
                    _log.Add(MessageCodes.GraphNotStopped, null);
                    _log.Add(MessageCodes.GraphStartingFailed, null);
                    return false;
                }

                // StateLock is held during the server round trip, so no other start or
                // configuration can create a second server graph meanwhile.
                if (!LoadGraphOnServer("Running", null))
                {
                    _log.Add(MessageCodes.GraphStartingFailed, null);
                    return false;
                }

                State = GraphState.Running;
                // Example: a ProcessId of 4660 is logged as PID = 0x1234(4660).
                _log.Add(MessageCodes.GraphStarted, "PID = 0x" + ProcessId.ToString("X", CultureInfo.InvariantCulture) + "(" + ProcessId + ")");
                return true;
            }
        }

        /// <summary>
        /// Sends CreateGraph with a copy of the stored Graph configuration to the graph manager,
        /// then reads the new instance's Id and ProcessId from the answer. GraphId is overwritten
        /// as soon as a valid Id arrives, before ProcessId is checked. Exceptions, such as
        /// malformed XML or an Id that is not a Guid, are swallowed and reported only as false,
        /// with nothing logged.
        /// </summary>
        private bool LoadGraphOnServer(string creationPurpose, XmlNode xmlResult)
        {
            try
            {
                XmlDocument xmlRequest = new XmlDocument();
                XmlNode xmlRoot = xmlRequest.AppendChild(xmlRequest.CreateElement("Request"));
                XmlHelper.AppendAttribute(xmlRoot, "Request", "CreateGraph");
                XmlHelper.AppendAttribute(xmlRoot, "CreationPurpose", creationPurpose);

                XmlNode xmlGraph = xmlRoot.AppendChild(xmlRequest.CreateElement("Graph"));
                XmlDocument xmlConfig = new XmlDocument();
                xmlConfig.LoadXml(Configuration);
                XmlNode xmlGraphConfig = XmlHelper.GetFirtsElementByName(xmlConfig.ChildNodes, "Graph");
                if (xmlGraphConfig == null)
                {
                    XmlHelper.AddErrorDescription(xmlResult, MessageCodes.InvalidRequest, "Graph tag was not found.");
                    _log.Add(MessageCodes.InvalidRequest, "Graph tag was not found.");
                    return false;
                }

                XmlHelper.CopyNode(xmlGraph, xmlGraphConfig);

                string result;
                if (!Server.SendRequest(out result, Server.GraphMgrString, XmlHelper.WriteToString(xmlRequest)))
                {
                    CopyResult(xmlResult, result);
                    _log.Add(result);
                    return false;
                }

                xmlRequest.LoadXml(result);
                XmlNode xmlAnswRoot = XmlHelper.GetFirtsElementByName(xmlRequest.ChildNodes, "Result");
                if (xmlAnswRoot == null)
                {
                    XmlHelper.AddErrorDescription(xmlResult, MessageCodes.InvalidResult, "Result tag was not found.");
                    _log.Add(MessageCodes.InvalidResult, "Result tag was not found.");
                    return false;
                }

                XmlAttribute xmlAttribute = XmlHelper.GetAttributeByName(xmlAnswRoot, "Id");
                if (xmlAttribute == null)
                {
                    XmlHelper.AddErrorDescription(xmlResult, MessageCodes.InvalidResult, "Id tag was not found.");
                    _log.Add(MessageCodes.InvalidResult, "Id tag was not found.");
                    return false;
                }
                GraphId = new Guid(xmlAttribute.Value);

                xmlAttribute = XmlHelper.GetAttributeByName(xmlAnswRoot, "ProcessId");
                if (xmlAttribute == null)
                {
                    XmlHelper.AddErrorDescription(xmlResult, MessageCodes.InvalidResult, "ProcessId tag was not found.");
                    _log.Add(MessageCodes.InvalidResult, "ProcessId tag was not found.");
                    return false;
                }

                // A ProcessId that does not parse as an int leaves the previous ProcessId in place
                // but still counts as success.
                int pid = 0;
                if (int.TryParse(xmlAttribute.Value, out pid))
                {
                    ProcessId = (uint)pid;
                }
                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Applies a state reported from outside. id replaces GraphId; Stopped goes through Stop,
        /// which acts only on Running or Error graphs; any other state is assigned directly. An id
        /// that is not a Guid throws before anything changes, and the exception is swallowed.
        /// </summary>
        internal void ChangeState(string id, GraphState state)
        {
            try
            {
                lock (StateLock)
                {
                    GraphId = new Guid(id);
                    if (state == GraphState.Stopped)
                    {
                        Stop();
                    }
                    else
                    {
                        State = state;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the first top-level Graph element of the stored configuration into graphNode. It
        /// returns false if there is none or if the stored text cannot be parsed.
        /// </summary>
        public bool SaveState(XmlNode graphNode)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(Configuration);
                foreach (XmlNode node in xmlDoc.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element && string.Compare(node.Name, "Graph", true) == 0)
                    {
                        XmlHelper.CopyNode(graphNode, node);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes this graph's Name and its Server name, then one Dependecy element per dependency.
        /// The element name matches what LoadDependencies reads, so changing only one side breaks
        /// the round trip.
        /// </summary>
        internal void SaveDependencies(XmlNode xmlNode)
        {
            XmlHelper.AppendAttribute(xmlNode, "Name", Name);
            XmlHelper.AppendAttribute(xmlNode, "Server", Server.Name);

            foreach (Graph dep in GraphDependencies)
            {
                XmlNode xmlDep = xmlNode.AppendChild(xmlNode.OwnerDocument.CreateElement("Dependecy"));

                XmlHelper.AppendAttribute(xmlDep, "Name", dep.Name);
                XmlHelper.AppendAttribute(xmlDep, "Server", dep.Server.Name);
            }
        }
        /// <summary>
        /// Rebuilds GraphDependencies from Dependecy children. It skips entries without Name or
        /// Server, and entries whose Name equals this graph's, ignoring case and regardless of
        /// server. Task must already be set, because each lookup goes through Task.FindGraphByName.
        /// </summary>
        internal void LoadDependencies(XmlNode xmlGraph)
        {
            GraphDependencies.Clear();

            foreach (XmlNode xmlNode in xmlGraph)
            {
                if (xmlNode.NodeType == XmlNodeType.Element && string.Compare(xmlNode.Name, "Dependecy", true) == 0)
                {
                    XmlAttribute xmlName = XmlHelper.GetAttributeByName(xmlNode, "Name");
                    XmlAttribute xmlServer = XmlHelper.GetAttributeByName(xmlNode, "Server");

                    if (xmlName != null && xmlServer != null && string.Compare(xmlName.Value, Name, true) != 0)
                    {
                        Graph graph = this.Task.FindGraphByName(xmlName.Value, xmlServer.Value);
                        GraphDependencies.Add(graph);
                    }
                }
            }
        }
        /// <summary>
        /// Held by every state transition for its whole server round trip, and by ForwardRequest
        /// and UpdateState, so they never overlap.
        /// </summary>
        public object StateLock { get; } = new object();

        /// <summary>
        /// Starts as Stopped. Only Start, Stop, BeginConfiguration, EndConfiguration, ChangeState
        /// and UpdateState assign it.
        /// </summary>
        public GraphState State { get; private set; } = GraphState.Stopped;

        public Guid OwnerSessionId { get; private set; } = Guid.Empty;

        /// <summary>
        /// Identifies the live server instance. It is Empty until LoadGraphOnServer or ChangeState
        /// sets it, and DeleteGraph does not reset it.
        /// </summary>
        internal Guid GraphId { get; private  set; } = Guid.Empty;

        /// <summary>
        /// Serialized XML document whose root is a Graph element. It is parsed again on every use
        /// rather than kept as a DOM.
        /// </summary>
        private string Configuration { get; set; }

        /// <summary>
        /// Polls the server instance of a Running or Error graph. It sets Running only if the
        /// Result's State attribute is exactly Running, case included; any other value or a failed
        /// send gives Error. Stopped and Configuration graphs are left alone, a malformed answer
        /// throws into the empty catch and leaves State unchanged, and an Error graph returns to
        /// Running when the server reports so.
        /// </summary>
        internal void UpdateState()
        {
            try
            {
                lock (StateLock)
                {
                    if (State == GraphState.Error || State == GraphState.Running)
                    {
                        XmlDocument xmlRequest = new XmlDocument();
                        XmlNode request = xmlRequest.AppendChild(xmlRequest.CreateElement("Request"));
                        XmlHelper.AppendAttribute(request, "Request", "GetState");

                        XmlDocument xmlObj = new XmlDocument();
                        XmlNode xmlRoot = xmlObj.AppendChild(xmlObj.CreateElement("Graph"));
                        XmlHelper.AppendAttribute(xmlRoot, "Id", GraphId.ToString());

                        string result;
                        if (Server.SendRequest(out result, XmlHelper.WriteToString(xmlObj), XmlHelper.WriteToString(xmlRequest)))
                        {
                            xmlRequest.LoadXml(result);
                            XmlNode root = XmlHelper.GetFirtsElementByName(xmlRequest.ChildNodes, "Result");
                            if (XmlHelper.GetAttributeByName(root, "State").Value == "Running")
                            {
                                State = GraphState.Running;
                            }
                            else
                            {
                                State = GraphState.Error;
                            }
                        }
                        else
                        {
                            State = GraphState.Error;
                        }
                    }
                }
            }
            catch { }
        }
    }
}
