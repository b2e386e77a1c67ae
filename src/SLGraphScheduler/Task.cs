/*
 * Groups graphs taken from the scheduler's servers into one task. It starts them in dependency
 * order, stops them in reverse order, and serves XML requests that edit the group. Start and Stop
 * walk _graphList in repeated passes until a pass changes nothing, and Graph.GraphDependencies
 * links graphs inside that same list. Edit handlers run under the scheduler's ModificationLock,
 * refuse changes while the task is Running, and call SetModified after a change. Graph.Task points
 * back to the owning task, and AddGraph uses it to keep a graph in one task.
 */
using System; 
using System.Collections.Generic;
using System.ServiceModel;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Timers;

//-------------------------------------------------------------------------------------

namespace SLGraphScheduler
{
    public class Task
    {
        private string _name;
        private SLGraphScheduler _scheduler;

        private TaskState _state;
        private List<Graph> _graphList = new List<Graph>();

        /// <summary>
        /// Time of the last failed Start. MinValue means no failure is pending, so Start is not
        /// held back.
        /// </summary>
        private DateTime _lastTryTime = DateTime.MinValue;
        /// <summary>
        /// How long to wait after a failed Start before the next attempt. It is one minute until
        /// LoadState reads TryInterval.
        /// </summary>
        private TimeSpan _tryInterval = new TimeSpan(0, 1, 0);

        //------------

        public Task(string name, SLGraphScheduler scheduler)
        {
            _name = name; _scheduler = scheduler;
            _state = TaskState.Stopped;
        }

        //------------

        public string Name
        {
            get{ return _name; }
        }

        internal TaskState State
        {
            get{ return _state; }
        }

        internal List<Graph> GraphList
        {
            get{ return _graphList; }
        }

        /// <summary>
        /// A graph is identified by the pair of graph name and server name, both compared ignoring
        /// case, so graphs with one name on different servers stay distinct. Returns null when no
        /// graph in this task matches.
        /// </summary>
        internal Graph FindGraphByName(string graphName, string serverName)
        {
            foreach (Graph graph in _graphList)
            {
                if (String.Compare(graph.Name, graphName, true) == 0 && String.Compare(graph.Server.Name, serverName, true) == 0)
                    return graph;
            }

            return null;
        }

        //------------

        internal bool Start()
        {
            bool start_any_graph = true;
            bool graphs_ok = true;

            // Throttle after a failure: with a 60-second interval and a failure at time T, calls
            // before T+60s return false without touching any graph, and a call at exactly T+60s
            // tries again.
            if (_lastTryTime != DateTime.MinValue && _lastTryTime + _tryInterval > DateTime.Now)
                return false;

            // Each pass starts every graph whose dependencies already run, and passes repeat while
            // a pass started something. With A depending on B and B on C, listed A, B, C, the
            // passes start C, then B, then A, and a fourth pass confirms nothing is left.
            while (start_any_graph)
            {
                start_any_graph = false;

                foreach (Graph graph in _graphList)
                {
                    // Graphs left in Error are stopped first, so the start below begins from a
                    // stopped graph.
                    if (graph.State == GraphState.Error)
                        graph.Stop(); // Ãàðàíòèðîâàòü ïåðâîíà÷àëüíóþ îñòàíîâêó
                }
                
                foreach (Graph graph in _graphList)
                {
                    if (graph.State == GraphState.Running) continue;

                    // A graph in Configuration cannot be started, so the pass ends here with false
                    // and later graphs in the list are not tried in this pass.
                    if (graph.State == GraphState.Configuration)
                    {
                        // Òàêîé ãðàô íå çàãðóæåí, ïîýòîìó çàïóñê çàäà÷è â òàêîì ñëó÷àå íåñìûñëåííûé
                        graphs_ok = false;
                        break;
                    }
                    else
                    {
                        if (graph.State == GraphState.Error)
                            graph.Stop(); // Ãàðàíòèðîâàòü ïåðâîíà÷àëüíóþ îñòàíîâêó

                        // Ïðîâåðèòü, çàâèñèìîñòè ãðàôà

                        graphs_ok = true;
                        // Only dependencies that are Running count. A dependency in Error or
                        // Stopped, or a cycle of dependencies, keeps the graph waiting and leaves
                        // graphs_ok false for it.
                        foreach (Graph graphDependecy in graph.GraphDependencies)
                        {
                            if (graphDependecy.State != GraphState.Running)
                            {
                                graphs_ok = false;
                                break;
                            }
                        }

                        if (graphs_ok) // àíàëèç çàâèñèìîñòåé ïðîøåë óñïåøíî
                        {
                            // A failed start ends the pass with false. start_any_graph keeps its
                            // value, so another pass follows only if an earlier graph in this pass
                            // started.
                            graphs_ok = graph.Start();
                            if (!graphs_ok)
                                break;
                            start_any_graph = true;
                        }
                    }
                }
            }

            // The task is marked Running even when some graph did not start, so edit requests are
            // refused from here until Stop.
            _state = TaskState.Running;

            //--

            if (graphs_ok)
                _lastTryTime = DateTime.MinValue;
            else
                _lastTryTime = DateTime.Now;

            // The result is the outcome of the most recent check of a graph that was not yet
            // running, or true when no such check happened, as with an empty list. A false result
            // also arms the retry throttle.
            return graphs_ok;
        }

        //------------

        internal bool Stop() // RunWorkerCompleted + íå ïðîâåðÿåì ðåçóëüòàò ðàáîòû BGStopTask
        {
            // Stopping clears the failure time, so the next Start is not held back by the
            // throttle.
            _lastTryTime = DateTime.MinValue;

            //---

            bool stop_any_graph = true;

            // This is the reverse of Start: each pass stops every Running or Error graph that no
            // other Running or Error graph of this task depends on. With A depending on B, A stops
            // first and B in the same or a later pass, depending on list order.
            while (stop_any_graph)
            {
                stop_any_graph = false;

                // Øàã 1 - èùåì òî ÷òî ìîæíî îñòàíîâèòü è îñòàíàâëèâàåì ýòî

                foreach (Graph graph in _graphList)
                {
                    // Graphs already stopped or still in Configuration are neither stopped nor
                    // counted as blockers.
                    if (graph.State != GraphState.Running && graph.State != GraphState.Error) continue;

                    // Ïåðâîíà÷àëüíàÿ îñòàíîâêà íà ñëó÷àé îñòàâøåãîñÿ çàïóùåííûì ïîñëå îøèáêè ìåíåäæåðà - ìàëîâåðîÿòíî
                    // Ïîýòîìó ïðîâåðÿåì òîëüêî îáû÷íóþ îñòàíîâêó
                    bool can_stopped = true;

                    // Dependents in Stopped or Configuration do not block. A cycle among running
                    // graphs blocks all its members, so Stop leaves them running.
                    foreach(Graph item in _graphList)
                    {
                        if(item.State != GraphState.Running && item.State != GraphState.Error) continue;

                        foreach(Graph dependecy in item.GraphDependencies)
                        {
                            if(dependecy == graph)
                            {
                                can_stopped = false;
                                break;
                            }
                        }

                        if (!can_stopped)
                            break;
                    }

                    if (can_stopped)
                    {
                        graph.Stop();
                        stop_any_graph = true;
                    }
                }
            }

            // The task is marked Stopped and true is returned whatever state the graphs are left
            // in.
            _state = TaskState.Stopped;

            return true;
        }

        //---------------------------------------------------------

        #region Request handling

        // Âîçâðàùàåò false åñëè îáðàáîòàòü íå âûøëî (çíà÷ò íàäî ïîïðîáîâàòü äðóãóþ çàäà÷ó)
        internal bool ProcessRequest(XmlNode node, string request, out string result)
        {
            // result stays empty when no Request element is handled or its Request attribute is
            // missing.
            result = "";

            //--

            XmlDocument xmlRequest = new XmlDocument();
            // Malformed request XML makes LoadXml throw XmlException, which is not caught here and
            // reaches the caller.
            xmlRequest.LoadXml(request);
            
            // Only top-level nodes are examined, so the Request element must be the document root.
            // Its Request attribute names the operation, for example <Request
            // Request="ListGraphs"/>.
            foreach(XmlNode xmlRequestNode in xmlRequest.ChildNodes)
            {
                if (xmlRequestNode.NodeType != XmlNodeType.Element || xmlRequestNode.Name != XmlTags.Request)
                    continue;

                XmlAttribute requestAttribute = XmlHelper.GetAttributeByName(xmlRequestNode, XmlTags.Request);
                if (requestAttribute == null)
                    return false;

                //--

                XmlDocument xmlResultDoc = new XmlDocument();
                // Each handler writes into a fresh <Result/> root. The serialized document is
                // returned even when the handler fails or the operation name is unknown.
                XmlNode xmlResult = xmlResultDoc.AppendChild(xmlResultDoc.CreateElement(XmlTags.Result));

                bool process_ok = false;

                // Operation names are compared ordinally and case-sensitively, so "addgraph"
                // matches nothing and yields false with an empty Result.
                if (requestAttribute.Value == XmlTags.SetConfiguration)
                {
                    process_ok = SetConfiguration(xmlRequestNode, xmlResult);
                }
                else if (requestAttribute.Value == XmlTags.AddGraph)
                {
                    process_ok = AddGraph(xmlRequestNode, xmlResult);
                }
                else if (requestAttribute.Value == XmlTags.RemoveGraph)
                {
                    process_ok = RemoveGraph(xmlRequestNode, xmlResult);
                }
                else if (requestAttribute.Value == XmlTags.SetGraphDependencies)
                {
                    process_ok = SetGraphDependencies(xmlRequestNode, xmlResult);
                }
                else if (requestAttribute.Value == XmlTags.ListGraphs)
                {
                    process_ok = ListGraphs(xmlRequestNode, xmlResult);
                }

                using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
                {
                    xmlResultDoc.Save(sw);
                    result = sw.ToString();
                }

                return process_ok;
            }

            // Returns false with an empty result when the document has no Request element at top
            // level.
            return false;
        }

        /// <summary>
        /// Replaces the dependency list of the graph named by the Graph and Server attributes with
        /// the graphs named by its Dependecy children, e.g. &lt;Request
        /// Request="SetGraphDependencies" Graph="A" Server="S1"&gt;&lt;Dependecy Graph="B"
        /// Server="S1"/&gt;&lt;/Request&gt;.
        /// </summary>
        private bool SetGraphDependencies(XmlNode xmlRequest, XmlNode xmlResult)
        {
            lock (_scheduler.ModificationLock)
            {
                // Refused while the task is Running; Stop must come first.
                if (_state == TaskState.Running)
                    return false;

                //--

                XmlAttribute graphAttribute = XmlHelper.GetAttributeByName(xmlRequest, XmlTags.Graph);
                XmlAttribute serverAttribute = XmlHelper.GetAttributeByName(xmlRequest, XmlTags.Server);

                // This request names the target with Graph and Server, while AddGraph and
                // RemoveGraph use Name and Server.
                if (graphAttribute == null || serverAttribute == null)
                    return false;

                Graph graph = FindGraphByName(graphAttribute.Value, serverAttribute.Value);
                if (graph == null)
                    return false;

                //--

                graph.GraphDependencies.Clear();

                // The old list is already cleared, so a request with no usable Dependecy children
                // leaves the graph with no dependencies at all.
                foreach (XmlNode xmlNode in xmlRequest.ChildNodes)
                {
                    if (xmlNode.NodeType != XmlNodeType.Element || xmlNode.Name != XmlTags.Dependecy)
                        continue;

                    graphAttribute = XmlHelper.GetAttributeByName(xmlNode, XmlTags.Graph);
                    serverAttribute = XmlHelper.GetAttributeByName(xmlNode, XmlTags.Server);

                    if (graphAttribute == null || serverAttribute == null)
                        continue;

                    // Dependencies must be graphs of this same task. Entries naming an unknown
                    // graph, a graph in another task, or the graph itself are skipped without
                    // failing the request.
                    Graph dependencyGraph = FindGraphByName(graphAttribute.Value, serverAttribute.Value);
                    if (dependencyGraph == null) continue;

                    if (dependencyGraph == graph)
                        continue;

                    graph.GraphDependencies.Add(dependencyGraph);
                }

                //--

                _scheduler.SetModified();
            }

            return true;        
        }

        /// <summary>
        /// Detaches the graph named by Name and Server from this task.
        /// </summary>
        private bool RemoveGraph(XmlNode xmlRequest, XmlNode xmlResult)
        {
            lock (_scheduler.ModificationLock)
            {
                if (_state == TaskState.Running)
                    return false;

                //--

                XmlAttribute nameAttribute = XmlHelper.GetAttributeByName(xmlRequest, XmlTags.Name);
                XmlAttribute serverAttribute = XmlHelper.GetAttributeByName(xmlRequest, XmlTags.Server);

                if (nameAttribute == null || serverAttribute == null)
                    return false;

                //--

                Graph graph = FindGraphByName(nameAttribute.Value, serverAttribute.Value);
                if (graph == null)
                    return false;

                //--

                _graphList.Remove(graph);

                // Óäàëèòü çàâèñèìîñòè

                foreach(Graph item in _graphList)
                    item.GraphDependencies.Remove(graph);

                // Links are removed both ways: other graphs no longer depend on it, and its own
                // list is emptied, so it references no graph of this task.
                graph.GraphDependencies.Clear();

                // Clearing the back link lets AddGraph attach this graph to another task later.
                graph.Task = null;

                _scheduler.SetModified();
            }

            return true;
        }

        /// <summary>
        /// Attaches a graph found on the named server through the scheduler, so the graph need not
        /// yet belong to any task.
        /// </summary>
        private bool AddGraph(XmlNode xmlRequest, XmlNode xmlResult)
        {
            lock (_scheduler.ModificationLock)
            {
                if (_state == TaskState.Running)
                    return false;

                //--

                XmlAttribute nameAttribute = XmlHelper.GetAttributeByName(xmlRequest, XmlTags.Name);
                XmlAttribute serverAttribute = XmlHelper.GetAttributeByName(xmlRequest, XmlTags.Server);

                if (nameAttribute == null || serverAttribute == null)
                    return false;

                //--

                GraphServer server = _scheduler.GetServerByName(serverAttribute.Value);
                if (server == null)
                    return false;

                //--

                Graph graph = server.FindGraphByName(nameAttribute.Value);
                if (graph == null)
                    return false;

                //--

                if (!_graphList.Contains(graph))
                {
                    // A graph owned by another task is refused, which keeps each graph added this
                    // way in one task.
                    if (graph.Task != null) // ãðàô óæå ïðèâÿçàí ê äðóãîé çàäà÷å
                        return false;

                    _graphList.Add(graph);
                    graph.Task = this;
                }

                // Adding a graph already in this task changes nothing, but it still succeeds and
                // marks the scheduler modified.
                _scheduler.SetModified();
            }

            return true;
        }

        /// <summary>
        /// Allowed while running. Writes each graph as &lt;Graph Name Server&gt; with one Dependecy
        /// child per dependency, in the form SetGraphDependencies reads. The lock keeps the listing
        /// consistent with concurrent edits.
        /// </summary>
        private bool ListGraphs(XmlNode xmlRequest, XmlNode xmlResult)
        {
            lock (_scheduler.ModificationLock)
            {
                foreach (Graph graph in _graphList)
                {
                    XmlNode xmlNode = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement(XmlTags.Graph));

                    XmlHelper.AppendAttribute(xmlNode, XmlTags.Name, graph.Name);
                    XmlHelper.AppendAttribute(xmlNode, XmlTags.Server, graph.Server.Name);

                    foreach (Graph dependecy in graph.GraphDependencies)
                    {
                        XmlNode xmlDependecyNode = xmlNode.AppendChild(xmlNode.OwnerDocument.CreateElement(XmlTags.Dependecy));

                        XmlHelper.AppendAttribute(xmlDependecyNode, XmlTags.Graph, dependecy.Name);
                        XmlHelper.AppendAttribute(xmlDependecyNode, XmlTags.Server, dependecy.Server.Name);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Renames the task, and is allowed even while the task runs.
        /// </summary>
        private bool SetConfiguration(XmlNode xmlRequest, XmlNode xmlResult)
        {
            lock (_scheduler.ModificationLock)
            {
                XmlAttribute nameAttribute = XmlHelper.GetAttributeByName(xmlRequest, XmlTags.Name);
                // An empty name, or one for which the scheduler's GetTaskByName returns a task, is
                // refused.
                if (nameAttribute == null || String.IsNullOrEmpty(nameAttribute.Value) || _scheduler.GetTaskByName(nameAttribute.Value) != null)
                    return false;

                _name = nameAttribute.Value;

                _scheduler.SetModified();
            }

            return true;
        }

        #endregion

        #region Save/Load

        /// <summary>
        /// Writes TryInterval in seconds and Name as attributes, then one Graph child per graph
        /// filled by Graph.SaveDependencies. LoadState reads these children back by their Name and
        /// Server attributes.
        /// </summary>
        internal void SaveState(XmlNode xmlNode)
        {
            // LoadState sets the interval from whole seconds, so this prints an integer such as 60
            // that Int32.Parse reads back.
            XmlHelper.AppendAttribute(xmlNode, XmlTags.TryInterval, _tryInterval.TotalSeconds.ToString());
            XmlHelper.AppendAttribute(xmlNode, XmlTags.Name, _name);

            foreach (Graph itemGraph in _graphList)
            {
                itemGraph.SaveDependencies(xmlNode.AppendChild(xmlNode.OwnerDocument.CreateElement(XmlTags.Graph)));
            }
        }

        /// <summary>
        /// Rebuilds the graph list from a saved task node in two passes. The first pass collects
        /// graphs and the second loads their dependencies, so a dependency on a graph saved later
        /// in the node still resolves.
        /// </summary>
        internal void LoadState(XmlNode xmlTask)
        {
            _graphList.Clear();

            XmlAttribute tryIntervalAttribute = XmlHelper.GetAttributeByName(xmlTask, XmlTags.TryInterval);
            // A missing or unparsable TryInterval, such as "1.5" or "abc", falls back to 60
            // seconds. A zero or negative value is accepted and removes the retry wait in Start.
            int tryIntervalSeconds = 60;

            if (tryIntervalAttribute != null)
            {
                try
                {
                    tryIntervalSeconds = Int32.Parse(tryIntervalAttribute.Value);
                }
                catch
                {
                    tryIntervalSeconds = 60;
                }
            }

            _tryInterval = TimeSpan.FromSeconds(tryIntervalSeconds);

            // Çàãðóçèòü precondition

            foreach (XmlNode xmlGraphNode in xmlTask.ChildNodes)
            {
                if (xmlGraphNode.NodeType != XmlNodeType.Element || xmlGraphNode.Name != XmlTags.Graph)
                    continue;

                XmlAttribute nameAttribute = XmlHelper.GetAttributeByName(xmlGraphNode, XmlTags.Name);
                XmlAttribute serverAttribute = XmlHelper.GetAttributeByName(xmlGraphNode, XmlTags.Server);

                if (nameAttribute == null || serverAttribute == null)
                    continue;

                // A graph already collected, for example from a repeated entry, is not added
                // twice.
                Graph graph = FindGraphByName(nameAttribute.Value, serverAttribute.Value);
                if (graph == null)
                {
                    // Graphs on an unknown server, or not found on it, are skipped without error.
                    GraphServer server = _scheduler.GetServerByName(serverAttribute.Value);
                    if (server == null) continue;

                    graph = server.FindGraphByName(nameAttribute.Value);
                    if (graph == null) continue;

                    graph.Task = this;
                    _graphList.Add(graph);
                }
            }

            // Çàãðóçèòü çàâèñèìîñòè

            foreach (XmlNode xmlGraphNode in xmlTask.ChildNodes)
            {
                if (xmlGraphNode.NodeType != XmlNodeType.Element || xmlGraphNode.Name != XmlTags.Graph)
                    continue;

                XmlAttribute nameAttribute = XmlHelper.GetAttributeByName(xmlGraphNode, XmlTags.Name);
                XmlAttribute serverAttribute = XmlHelper.GetAttributeByName(xmlGraphNode, XmlTags.Server);

                if (nameAttribute == null || serverAttribute == null)
                    continue;

                Graph graph = FindGraphByName(nameAttribute.Value, serverAttribute.Value);
                if (graph == null)
                    continue;

                // Graph.LoadDependencies reads this saved Graph node. Graphs skipped in the first
                // pass are skipped here too.
                graph.LoadDependencies(xmlGraphNode);     
            }
        }

        #endregion
    }
}    
