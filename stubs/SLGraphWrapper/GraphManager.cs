// Stand-in for the SLGraphWrapper graph manager: keeps the graphs that the scheduler creates, with
// their configuration and state, and has no encoders, devices or licences.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;

namespace SLGraphWrapperStub
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class GraphManager : ISLGraphWrapper
    {
        // Codes as in the scheduler's MessageCodes.
        const int UnknownError = 1;
        const int InvalidRequest = 2;
        const int DeleteGraphFailed = 6;

        public class Graph
        {
            public Guid Id;
            public int ProcessId;
            public string Name;
            public string State;
            public XmlElement Configuration;
        }

        readonly HashSet<string> sessions = new HashSet<string>();
        int nextProcessId = 1000;

        /// <summary>
        /// One line per call, in the order received; lock the list to read it.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>
        /// Graphs kept, in the order created; lock Calls to read it.
        /// </summary>
        public List<Graph> Graphs { get; } = new List<Graph>();

        void Print(string line)
        {
            line = line.Replace("\r", "").Replace("\n", " ");
            lock (Calls)
                Calls.Add(line);
            Console.WriteLine(line);
        }

        public bool OpenSession(string sessionId, int secondsToDeath)
        {
            Print("OpenSession " + sessionId);
            lock (Calls)
                sessions.Add(sessionId);
            return true;
        }

        public bool CloseSession(string sessionId)
        {
            Print("CloseSession " + sessionId);
            lock (Calls)
                return sessions.Remove(sessionId);
        }

        public bool UpdateSessionState(string sessionId, int secondsToDeath)
        {
            Print("UpdateSessionState " + sessionId);
            lock (Calls)
                return sessions.Contains(sessionId);
        }

        public bool ProcessRequest(out string result, string sessionId, string obj, string request)
        {
            Print("ProcessRequest " + obj + " " + request);
            XmlDocument answer = new XmlDocument();
            XmlElement root = (XmlElement)answer.AppendChild(answer.CreateElement("Result"));
            bool ok;
            try
            {
                XmlDocument objDoc = new XmlDocument();
                objDoc.LoadXml(obj);
                XmlDocument requestDoc = new XmlDocument();
                requestDoc.LoadXml(request);
                lock (Calls)
                    ok = Process(objDoc.DocumentElement, requestDoc.DocumentElement, root);
            }
            catch (XmlException ex)
            {
                ok = Refuse(root, InvalidRequest, ex.Message);
            }
            result = answer.OuterXml;
            return ok;
        }

        bool Process(XmlElement obj, XmlElement request, XmlElement result)
        {
            string name = request.GetAttribute("Request");
            switch (obj.Name)
            {
                case "GraphManager":
                    return ProcessManagerRequest(name, request, result);
                case "DeviceManager":
                    return name == "ListInputDevices" || name == "ListOutputDevices" || Refuse(result, InvalidRequest, "Unknown request.");
                case "LicenceManager":
                    return Refuse(result, UnknownError, "The stand-in holds no licences.");
                case "Graph":
                    return ProcessGraphRequest(FindGraph(obj.GetAttribute("Id")), name, result);
                case "InputDevice":
                case "Program":
                case "OutputDevice":
                case "TitleEngine":
                case "Encoder":
                case "Splicer":
                case "OutputProgram":
                    return true;
            }
            return Refuse(result, InvalidRequest, "Unknown object.");
        }

        bool ProcessManagerRequest(string name, XmlElement request, XmlElement result)
        {
            XmlElement graphNode = request["Graph"];
            switch (name)
            {
                case "CreateGraph":
                    if (graphNode == null)
                        return Refuse(result, InvalidRequest, "Graph tag was not found.");
                    Graph graph = new Graph
                    {
                        Id = Guid.NewGuid(),
                        ProcessId = nextProcessId++,
                        Name = graphNode.GetAttribute("Name"),
                        State = request.GetAttribute("CreationPurpose") == "Running" ? "Running" : "Configuration",
                        Configuration = (XmlElement)new XmlDocument().ImportNode(graphNode, true)
                    };
                    Graphs.Add(graph);
                    result.SetAttribute("Id", graph.Id.ToString());
                    result.SetAttribute("ProcessId", graph.ProcessId.ToString());
                    return true;
                case "DeleteGraph":
                    string id = request.GetAttribute("Id");
                    if (id.Length == 0 && graphNode != null)
                        id = graphNode.GetAttribute("Id");
                    Graph found = FindGraph(id);
                    return found != null ? Graphs.Remove(found) : Refuse(result, DeleteGraphFailed, "Graph was not found.");
                case "ListGraphs":
                    foreach (Graph item in Graphs)
                    {
                        XmlElement node = (XmlElement)result.AppendChild(result.OwnerDocument.CreateElement("Graph"));
                        node.SetAttribute("Name", item.Name);
                        node.SetAttribute("Id", item.Id.ToString());
                        node.SetAttribute("State", item.State);
                    }
                    return true;
                case "ListOthersGraphs":
                case "DeleteOtherGraph":
                case "ListEncoders":
                case "GetEncoderConfig":
                case "GetEncoderPresetConfig":
                case "ListTitleEngines":
                case "ListSplicers":
                    return true;
            }
            return Refuse(result, InvalidRequest, "Unknown request.");
        }

        bool ProcessGraphRequest(Graph graph, string name, XmlElement result)
        {
            if (graph == null)
                return Refuse(result, UnknownError, "Graph was not found.");
            if (name == "GetState")
                result.SetAttribute("State", graph.State);
            else if (name == "GetConfiguration")
                result.AppendChild(result.OwnerDocument.ImportNode(graph.Configuration, true));
            return true;
        }

        Graph FindGraph(string id)
        {
            Guid guid;
            if (Guid.TryParse(id, out guid))
                foreach (Graph graph in Graphs)
                    if (graph.Id == guid)
                        return graph;
            return null;
        }

        static bool Refuse(XmlElement result, int code, string details)
        {
            result.SetAttribute("MessageCode", code.ToString());
            result.SetAttribute("Details", details);
            return false;
        }
    }
}
