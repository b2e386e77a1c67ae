/*
 * Keeps one remote graph-wrapper session alive for a named server and routes XML requests either
 * to it or to the graphs this server holds. The constructor starts a background thread that opens
 * the session, renews its time-to-death every 30 seconds, and refreshes each graph's state under
 * the scheduler's ModificationLock. After any failure the thread drops the client and reopens the
 * session, until Stop signals it. Client requests enter through ProcessRequest: graph requests go
 * to the matching Graph, list, create, delete and load are handled locally, and a fixed set of
 * names is forwarded over the session through SendRequest. SaveState, LoadState and Save write the
 * graph list to XML and read it back.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;


namespace SLGraphScheduler
{
	class GraphServer
	{
		/// <summary>
		/// Time-to-death, in seconds, sent when the session opens and on every renewal; the
		/// checking loop renews every 30 seconds, well inside this span.
		/// </summary>
		const int SecondsToDeath = 100;
		/// <summary>
		/// Fallback send timeout, in minutes, used when the operationTimeout string does not parse
		/// as an integer.
		/// </summary>
		const int DefaultOperationTimeout = 5;

		/// <summary>
		/// Set by Stop; the checking loop waits on it between passes, so setting it ends the loop
		/// at once instead of after the full 30-second wait.
		/// </summary>
		readonly AutoResetEvent StopCheckEvent = new AutoResetEvent(false);

        /// <summary>
        /// CreateGraph, LoadGraph, DeleteGraph, ListGraphs, OpenSession and the checking loop hold
        /// Scheduler.ModificationLock while they touch this list.
        /// </summary>
        internal List<Graph> GraphList { get; set; } = new List<Graph>();

		public GraphServer(string name, string address, string sessionId, string operationTimeout, SLGraphScheduler scheduler)
		{
			// A null, empty or non-numeric value keeps the 5-minute default; any integer that
			// parses is used as given.
			if (!Int32.TryParse(operationTimeout, out _operationTimeout))
				_operationTimeout = DefaultOperationTimeout;
			
			Name = name;
			Address = address;
			SessionId = sessionId;
			Scheduler = scheduler;

            // Serializes a document that holds only an empty GraphManager element; the string is
            // the object argument for manager requests such as ListGraphs.
            XmlDocument xmlMgrDoc = new XmlDocument();
            xmlMgrDoc.AppendChild(xmlMgrDoc.CreateElement("GraphManager"));
            GraphMgrString = XmlHelper.WriteToString(xmlMgrDoc);

            // The thread starts last, so the loop sees Name, Address, SessionId, Scheduler and the
            // timeout already set; the instance is passed as the thread argument.
            CheckingThread = new System.Threading.Thread(CheckingThreadFunc);
			CheckingThread.Start(this);
		}



		~GraphServer()
		{
			CloseSession(GraphWrapper);
        }

        public string Name { get; }
        public string GraphMgrString { get; }
        private string Address { get; }
        /// <summary>
        /// Current client for the remote session, or null while none is open; the checking thread
        /// replaces it, and request threads read it once per call.
        /// </summary>
        private SLGraphWrapperClient GraphWrapper { get; set; }
		private SLGraphScheduler Scheduler { get; }
		private string SessionId { get; }
		private System.Threading.Thread CheckingThread { get; }

		/// <summary>
		/// volatile because the checking thread writes it while other threads read it.
		/// </summary>
		volatile bool _isReady = false;
		public bool IsReady
		{
			get
			{
				return _isReady;
			}
			private set
			{
				_isReady = value;
			}
		}

		/// <summary>
		/// Send timeout, in minutes, for both bindings built in OpenSession.
		/// </summary>
		int _operationTimeout = DefaultOperationTimeout;


		/// <summary>
		/// Only signals the loop and does not wait for the thread; the loop closes the session
		/// itself after it leaves.
		/// </summary>
		public void Stop()
		{
			StopCheckEvent.Set();
		}

		/// <summary>
		/// Thread entry; an exception escaping CheckingLoop is caught here and the thread ends
		/// quietly, where an unhandled one on a thread would end the process.
		/// </summary>
		static void CheckingThreadFunc(object obj)
		{
			try
			{
				GraphServer self = obj as GraphServer;
				if (self != null)
					self.CheckingLoop();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Each pass opens the session if the previous pass failed or no client exists, then renews
		/// the time-to-death and calls UpdateState on every graph under the lock. Any failure,
		/// including a false renewal, detaches and closes the client and marks the next pass to
		/// reopen. Example: the renewal throws, GraphWrapper becomes null, and 30 seconds later
		/// OpenSession runs again.
		/// </summary>
		void CheckingLoop()
		{
			SLGraphWrapperClient graphWrapper;
			bool wait = true;
			int waitingTime = 10000;
			do
			{
				// wait is true after a failure; GraphWrapper can also become null because
				// SendRequest dropped it on a request thread.
				if (wait || GraphWrapper == null)
				{
					wait = !OpenSession();
					waitingTime = 30 * 1000;

				}

				// Set after the first open attempt whether it succeeded or not, so it means the
				// first attempt is done, not that a session is open.
				IsReady = true;

				// Skipped when the open just failed; the next try comes after the wait.
				if (!wait)
				{
					try
					{
						// Update session temporary TTL (time to death)
						if (!GraphWrapper.UpdateSessionState(SessionId, GraphServer.SecondsToDeath))
							throw new ApplicationException();

						// Enter and Exit inside try/finally act as a lock block, so the lock is
						// released even when UpdateState throws.
						Monitor.Enter(Scheduler.ModificationLock);
						try
						{
							foreach (Graph graph in GraphList)
							{
								graph.UpdateState();
							}
						}
						finally
						{
							Monitor.Exit(Scheduler.ModificationLock);
						}
					}
					catch
					{
						// The field is cleared before the close, so request threads stop picking
						// up the client being closed.
						graphWrapper = GraphWrapper;
						GraphWrapper = null;
						CloseSession(graphWrapper);
						wait = true;
					}
				}
			}
			while (!StopCheckEvent.WaitOne(waitingTime, false));


			// Runs after Stop ends the loop; the current client, if any, is detached and closed.
			graphWrapper = GraphWrapper;
			GraphWrapper = null;
			CloseSession(graphWrapper);
		}

		public static bool IsLocalIpAddress(string host)
		{
			try
			{ // get host IP addresses
				IPAddress[] hostIPs = Dns.GetHostAddresses(host);
				// get local IP addresses
				IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

				// test if any host IP equals to any local IP or to localhost
				foreach (IPAddress hostIP in hostIPs)
				{
					// is localhost
					if (IPAddress.IsLoopback(hostIP))
						return true;

					// is local address
					foreach (IPAddress localIP in localIPs)
					{
						if (hostIP.Equals(localIP))
							return true;
					}
				}
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Discards any current client, builds a new one, opens the remote session, then reconciles
		/// the remote graph list with GraphList. A local address on Windows gets a named pipe;
		/// anything else gets TCP on port 8731. Returns true once the remote OpenSession succeeds,
		/// even if listing or reconciliation fails; any other failure closes the new client and
		/// returns false.
		/// </summary>
		bool OpenSession()
		{
			SLGraphWrapperClient graphWrapper = GraphWrapper;
			GraphWrapper = null;
			CloseSession(graphWrapper);
			graphWrapper = null;

			try
			{
				// Set only when the pipe client is built, so a failure there falls through to the
				// TCP path.
				bool isOpen = false;

				// Mono's WCF cannot call a net.pipe endpoint, so outside Windows a local address
				// takes the net.tcp path below too.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT && IsLocalIpAddress(Address))
				{
					string strAddress = "net.pipe://" + Address + "/SLGraphWrapper";
					EndpointAddress endpointAddress = new EndpointAddress(strAddress);
					try
					{
						// Both bindings cap messages and string content at 1000000, turn security
						// off and use _operationTimeout minutes as the SendTimeout.
						NetNamedPipeBinding binding = new NetNamedPipeBinding
						{
							ReaderQuotas = { MaxStringContentLength = 1000000 },
							MaxBufferSize = 1000000,
							MaxReceivedMessageSize = 1000000,
							SendTimeout = TimeSpan.FromMinutes(_operationTimeout),
							Security = { Mode = NetNamedPipeSecurityMode.None }
						};
						graphWrapper = new SLGraphWrapperClient(binding, endpointAddress);
						isOpen = true;
					}
					catch (Exception ex)
					{
						Trace.WriteLine(string.Format("{0}.{1}.OpenSession failed to create SLGraphWrapperClient local connection to '{2}'\nex:{3}", GetType().Namespace, GetType().Name, endpointAddress, ex.Message));
					}
				}

				if (!isOpen)
				{
					string strAddress = "net.tcp://" + Address + ":8731/SLGraphWrapper";
					EndpointAddress endpointAddress = new EndpointAddress(strAddress);
					try
					{
						NetTcpBinding binding = new NetTcpBinding
						{
							ReaderQuotas = { MaxStringContentLength = 1000000 },
							MaxBufferSize = 1000000,
							MaxReceivedMessageSize = 1000000,
							SendTimeout = TimeSpan.FromMinutes(_operationTimeout),
							Security = { Mode = SecurityMode.None }
						};
						graphWrapper = new SLGraphWrapperClient(binding, endpointAddress);
					}
					catch (Exception ex)
					{
						Trace.WriteLine(string.Format("{0}.{1}.OpenSession failed to create SLGraphWrapperClient NetTcp connection to '{2}'\nex:{3}", GetType().Namespace, GetType().Name, endpointAddress, ex.Message));
						// Rethrown to the outer catch, which logs it and returns false.
						throw;
					}
				}

				Trace.WriteLine(GetType().Namespace + "." + GetType().Name + ".OpenSession create SLGraphWrapperClient");


				if (graphWrapper.OpenSession(SessionId, GraphServer.SecondsToDeath))
				{
					// Published before the SendRequest call below, because that overload reads
					// GraphWrapper.
					GraphWrapper = graphWrapper;

					string result;

					// A failed or empty listing is only logged; the session stays open and true is
					// still returned.
					if (SendRequest(out result, GraphMgrString, "<Request Request='ListGraphs'/>") && !string.IsNullOrWhiteSpace(result))
					{
						// The graph list is read and changed under the lock, as client requests do.
						lock (Scheduler.ModificationLock)
						try
						{
							XmlDocument xmlGraphDoc = new XmlDocument();
							xmlGraphDoc.LoadXml(result);

							foreach (XmlNode xmlNode in xmlGraphDoc.ChildNodes)
							{
								// The reply is expected as a Result element holding Graph elements
								// with Name, Id and State attributes; element names match ignoring
								// case.
								if (xmlNode.NodeType == XmlNodeType.Element && String.Compare(xmlNode.Name, "Result", true) == 0)
								{
									foreach (XmlNode childXmlNode in xmlNode.ChildNodes)
									{
										if (childXmlNode.NodeType == XmlNodeType.Element && String.Compare(childXmlNode.Name, "Graph", true) == 0)
										{
											XmlAttribute nameXmlAttr = XmlHelper.GetAttributeByName(childXmlNode, "Name");
											XmlAttribute idXmlAttr = XmlHelper.GetAttributeByName(childXmlNode, "Id");
											XmlAttribute stateXmlAttr = XmlHelper.GetAttributeByName(childXmlNode, "State");

											if (nameXmlAttr != null && idXmlAttr != null && stateXmlAttr != null)
											{
												// Any state text other than Running or Configuration
												// becomes Error.
												GraphState state = GraphState.Error;
												if (String.Compare(stateXmlAttr.Value, "Running", true) == 0)
													state = GraphState.Running;
												else if (String.Compare(stateXmlAttr.Value, "Configuration", true) == 0)
													state = GraphState.Configuration;

												Graph graph = FindGraphByName(nameXmlAttr.Value);

												// The remote graph is deleted when no local graph
												// has its name, or when the remote graph is in
												// Configuration and the local one is not; otherwise
												// the local graph takes the remote Id and state.
												// Example: local "A" Running and remote "A"
												// Configuration, so DeleteGraph is sent for the
												// remote Id.
												if (graph == null || (graph.State != GraphState.Configuration && state == GraphState.Configuration))
												{
													// Escape turns quotes, ampersands and angle brackets
													// in the Id into entities, so the request stays
													// well-formed XML; the reply is not checked.
													result = SendRequest(graphWrapper, GraphMgrString, "<Request Request='DeleteGraph'><Graph Id='" + System.Security.SecurityElement.Escape(idXmlAttr.Value) + "'/></Request>");
												}
												else
												{
													graph.ChangeState(idXmlAttr.Value, state);
												}
											}
										}
									}
								}
							}
						}
						catch
						{
						}
					}
					else
					{
						Trace.WriteLine(GetType().Namespace + "." + GetType().Name + ".OpenSession 'SendRequest(out result, " + GraphMgrString + ", \"<Request Request ='ListGraphs'/>\")' failed");
					}

					return true;
				}
				else
				{
					Trace.WriteLine(string.Format("{0}.{1}.OpenSession 'graphWrapper.OpenSession({2}, {3})' failed", GetType().Namespace, GetType().Name, SessionId, GraphServer.SecondsToDeath));
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(GetType().Namespace + "." + GetType().Name + ".OpenSession failed ex:" + ex.Message);
			}

			// Reached on every failure path; graphWrapper is still null if building the client
			// failed, and then nothing is closed.
			CloseSession(graphWrapper);

			return false;
		}

		/// <summary>
		/// Closes the given client and falls back to Abort when Close throws; a null argument does
		/// nothing.
		/// </summary>
		void CloseSession(SLGraphWrapperClient graphWrapper)
		{
			try
			{
				if (graphWrapper != null)
				{
					Trace.WriteLine(GetType().Namespace + "." + GetType().Name + ".CloseSession");
					graphWrapper.Close();
				}
			}
			catch
			{
				// A faulted channel cannot close; aborting it releases its resources.
				graphWrapper.Abort();
			}
		}

		/// <summary>
		/// Overload that OpenSession uses with an explicit client. It returns whatever reply text
		/// ProcessRequest produced, or an empty string if the client is null or the call throws,
		/// and it never drops or closes the client.
		/// </summary>
		string SendRequest(SLGraphWrapperClient graphWrapper, string obj, string request)
		{
			string result = "";

			try
			{
				if (graphWrapper != null && graphWrapper.ProcessRequest(out result, SessionId, obj, request))
				{
					return result;
				}
			}
			catch
			{
			}

			return result;
		}

		/// <summary>
		/// Sends over the current session and returns ProcessRequest's own answer. If there is no
		/// client, or the call throws, the client is detached and closed and false is returned, so
		/// the checking loop reopens the session on its next pass.
		/// </summary>
		public bool SendRequest(out string result, string obj, string request)
		{
			result = "";
			// One read, so the checking thread replacing the client cannot change it mid-call.
			SLGraphWrapperClient graphWrapper = GraphWrapper;

			try
			{
				if (graphWrapper != null)
					return graphWrapper.ProcessRequest(out result, SessionId, obj, request);
			}
			catch
			{
			}

			// A session opened meanwhile by the checking thread is kept.
			if (GraphWrapper == graphWrapper)
				GraphWrapper = null;
			CloseSession(graphWrapper);

			return false;
		}

		/// <summary>
		/// An object with a Graph attribute goes to that graph. An element named Server has its
		/// Request attribute either handled locally or forwarded to the graph, licence or device
		/// manager. Unknown graphs, unknown request names, a missing Request attribute or any other
		/// object give false. result holds the serialized Result document only for handled server
		/// requests.
		/// </summary>
		public bool ProcessRequest(Guid sessionId, XmlNode xmlObj, string request, out string result)
		{
			result = "";

			XmlAttribute objGraphXmlAttr = XmlHelper.GetAttributeByName(xmlObj, "Graph");
			if (objGraphXmlAttr != null)
			{
				// Request is for graph
				Graph graph = FindGraphByName(objGraphXmlAttr.Value);
				if (graph == null)
					return false;
				// Remove "Server" attribute
				xmlObj.Attributes.Remove(XmlHelper.GetAttributeByName(xmlObj, "Server"));

				return graph.ProcessRequest(sessionId, xmlObj, request, out result);
			}
			else
			{
				XmlDocument xmlResultDoc = new XmlDocument();
				XmlNode xmlResultRoot = xmlResultDoc.AppendChild(xmlResultDoc.CreateElement("Result"));

				// Request is for server
				if (String.Compare(xmlObj.Name, "Server", true) == 0)
				{
					XmlDocument xmlRequestDoc = new XmlDocument();
					xmlRequestDoc.LoadXml(request);
					// Only the first Request element is handled, since the method returns from
					// inside the loop.
					foreach (XmlNode xmlNode in xmlRequestDoc.ChildNodes)
					{
						if (xmlNode.NodeType == XmlNodeType.Element && String.Compare(xmlNode.Name, "Request", true) == 0)
						{
							XmlAttribute xmlRequestAttr = XmlHelper.GetAttributeByName(xmlNode, "Request");
							if (xmlRequestAttr == null)
								return false;

							bool bResult = false;

							string requestName = xmlRequestAttr.Value;
							if (String.Compare(requestName, "ListGraphs", true) == 0)
								bResult = ListGraphs(xmlResultRoot);
							else if (String.Compare(requestName, "CreateGraph", true) == 0)
								bResult = CreateGraph(xmlNode, xmlResultRoot);
							else if (String.Compare(requestName, "DeleteGraph", true) == 0)
								bResult = DeleteGraph(xmlNode, xmlResultRoot);
							else if (String.Compare(requestName, "LoadGraph", true) == 0)
								bResult = LoadGraph(xmlNode, xmlResultRoot);
							else if (String.Compare(requestName, "ListOthersGraphs", true) == 0
								|| String.Compare(requestName, "DeleteOtherGraph", true) == 0
								|| String.Compare(requestName, "ListEncoders", true) == 0
								|| String.Compare(requestName, "GetEncoderConfig", true) == 0
								|| String.Compare(requestName, "GetEncoderPresetConfig", true) == 0
								|| String.Compare(requestName, "ListTitleEngines", true) == 0
								|| String.Compare(requestName, "ListSplicers", true) == 0)
								bResult = ForwardRequest(GraphMgrString, request, xmlResultRoot);
							else if (String.Compare(requestName, "ListLicences", true) == 0)
								bResult = ForwardRequest("<LicenceManager/>", request, xmlResultRoot);
							else if (String.Compare(requestName, "ListInputDevices", true) == 0
								|| String.Compare(requestName, "ListOutputDevices", true) == 0)
								bResult = ForwardRequest("<DeviceManager/>", request, xmlResultRoot);
							else
								return false;

							// The whole Result document is returned even when bResult is false,
							// for example with the error description from CreateGraph.
							using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
							{
								xmlResultDoc.Save(sw);
								result = sw.ToString();
							}

							return bResult;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Sends through the public SendRequest and copies the reply's first top-level Result
		/// element into xmlResult. A reply that is not XML, including the empty string after a
		/// failed send, makes LoadXml throw and gives false. A reply without a Result leaves
		/// xmlResult as it was.
		/// </summary>
		bool ForwardRequest(string obj, string request, XmlNode xmlResult)
        {
			bool res = SendRequest(out string result, obj, request);

			try
			{
				XmlDocument xmlResultDoc = new XmlDocument();
				xmlResultDoc.LoadXml(result);
				foreach (XmlNode xmlNode in xmlResultDoc.ChildNodes)
				{
					if (xmlNode.NodeType == XmlNodeType.Element && xmlNode.Name == "Result")
					{
						XmlHelper.CopyNode(xmlResult, xmlNode);
						break;
					}
				}
			}
			catch
			{
				res = false;
			}

			return res;
		}

		/// <summary>
		/// Returns false for a missing or unknown name, or when the graph's task has any schedule
		/// entry. A graph in Configuration is first ended with false, writing into xmlResult. The
		/// graph is then removed from GraphList, from the dependency list of each graph in its
		/// task, and from the task, and the scheduler is marked modified.
		/// </summary>
		bool DeleteGraph(XmlNode xmlRequest, XmlNode xmlResult)
		{
			lock (Scheduler.ModificationLock)
			{
				XmlAttribute xmlAttr = XmlHelper.GetAttributeByName(xmlRequest, "Name");
				if (xmlAttr == null)
					return false;

				Graph graph = FindGraphByName(xmlAttr.Value);
				if (graph == null)
					return false;

				if (Scheduler.Schedule.ContainsTask(graph.Task))
					return false;

				if (graph.State == GraphState.Configuration)
					graph.EndConfiguration(false, xmlResult);

				// Remove graph from graph list
				GraphList.Remove(graph);
				// Remove graph from dependency lists
				if (graph.Task != null)
				{
					foreach (Graph iGraph in graph.Task.GraphList)
					{
						iGraph.GraphDependencies.Remove(graph);
					}

					graph.Task.GraphList.Remove(graph);
				}
				Scheduler.SetModified();
			}

			return true;
		}

		/// <summary>
		/// Adds an empty graph with the given name. A missing Name and a name already present
		/// (compared ignoring case) both report GraphLoadFailedExist and give false. The result
		/// carries the new graph's name.
		/// </summary>
		bool CreateGraph(XmlNode xmlRequest, XmlNode xmlResult)
		{
			lock (Scheduler.ModificationLock)
			{
				XmlAttribute nameXmlAttr = XmlHelper.GetAttributeByName(xmlRequest, "Name");
				if (nameXmlAttr == null || FindGraphByName(nameXmlAttr.Value) != null)
				{
					XmlHelper.AddErrorDescription(xmlResult, MessageCodes.GraphLoadFailedExist, "Graph with such name already exists.");
					return false;
				}

				Graph graph = new Graph(nameXmlAttr.Value, this, Scheduler);
				GraphList.Add(graph);

				XmlNode xmlGraph = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Graph"));
				XmlHelper.AppendAttribute(xmlGraph, "Name", graph.Name);

                Scheduler.SetModified();
            }

			return true;
		}

		/// <summary>
		/// Like CreateGraph, but builds the graph from the request's first Graph child; with no
		/// such child it gives false without an error description.
		/// </summary>
		bool LoadGraph(XmlNode xmlRequest, XmlNode xmlResult)
		{
			lock (Scheduler.ModificationLock)
			{
				XmlNode xmlGraph = XmlHelper.GetFirtsElementByName(xmlRequest.ChildNodes, "Graph");
				if (xmlGraph == null)
					return false;

				XmlAttribute nameXmlAttr = XmlHelper.GetAttributeByName(xmlGraph, "Name");

				if (nameXmlAttr == null || FindGraphByName(nameXmlAttr.Value) != null)
				{
					XmlHelper.AddErrorDescription(xmlResult, MessageCodes.GraphLoadFailedExist, "Graph with such name already exists.");
					return false;
				}

				Graph graph = new Graph(nameXmlAttr.Value, xmlGraph, this, Scheduler);

				GraphList.Add(graph);

				xmlGraph = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Graph"));
				XmlHelper.AppendAttribute(xmlGraph, "Name", graph.Name);

                Scheduler.SetModified();
            }

			return true;
		}

		/// <summary>
		/// Always true; an empty list gives an empty Result.
		/// </summary>
		bool ListGraphs(XmlNode xmlResult)
		{
			lock (Scheduler.ModificationLock)
			{
				foreach (Graph graph in GraphList)
				{
					XmlNode xmlGraph = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Graph"));
					XmlHelper.AppendAttribute(xmlGraph, "Name", graph.Name);
					XmlHelper.AppendAttribute(xmlGraph, "State", graph.State.ToString());
				}
			}

			return true;
		}

		/// <summary>
		/// Case-insensitive linear search where the first match wins and null means none. It takes
		/// no lock, so callers that change the list hold ModificationLock around it.
		/// </summary>
		public Graph FindGraphByName(string name)
		{
			foreach (Graph graph in GraphList)
			{
				if (String.Compare(graph.Name, name, true) == 0)
				{
					return graph;
				}
			}

			return null;
		}

		/// <summary>
		/// Ends configuration, without a result node, on each graph in Configuration that the
		/// closed session owns.
		/// </summary>
		internal void OnSessionClosed(Session session)
		{
			foreach (Graph graph in GraphList)
			{
				if (graph.State == GraphState.Configuration && graph.OwnerSessionId == session.Id)
				{
					graph.EndConfiguration(false, null);
				}
			}
		}

		/// <summary>
		/// Writes the server name and one Graph child per graph, each filled by the graph's own
		/// SaveState; LoadState reads this shape back.
		/// </summary>
		internal void SaveState(XmlNode xmlNode)
		{
			XmlHelper.AppendAttribute(xmlNode, "Name", Name);


			foreach (Graph graph in GraphList)
			{
				XmlNode xmlNewNode = xmlNode.AppendChild(xmlNode.OwnerDocument.CreateElement("Graph"));
				graph.SaveState(xmlNewNode);
			}
		}

		/// <summary>
		/// Replaces GraphList with graphs rebuilt from the Graph children, where "Graph" is matched
		/// case-sensitively; elements without a Name are skipped.
		/// </summary>
		internal void LoadState(XmlNode xmlServer)
		{
			GraphList.Clear();

			foreach (XmlNode xmlNode in xmlServer.ChildNodes)
			{
				if (xmlNode.NodeType == XmlNodeType.Element && xmlNode.Name == "Graph")
				{
					XmlAttribute nameXmlAttr = XmlHelper.GetAttributeByName(xmlNode, "Name");

					if (nameXmlAttr != null)
					{
						Graph graph = new Graph(nameXmlAttr.Value, xmlNode, this, Scheduler);

						GraphList.Add(graph);
					}
				}
			}
		}

		/// <summary>
		/// A shorter form than SaveState: name and address, then only each graph's Name and State.
		/// </summary>
		internal void Save(XmlNode xmlServer)
		{
			XmlHelper.AppendAttribute(xmlServer, "Name", Name);
			XmlHelper.AppendAttribute(xmlServer, "Address", Address);

			foreach (Graph graph in GraphList)
			{
				XmlNode xmlGraph = xmlServer.AppendChild(xmlServer.OwnerDocument.CreateElement("Graph"));
				XmlHelper.AppendAttribute(xmlGraph, "Name", graph.Name);

				// A state outside these four gets no State attribute.
				switch (graph.State)
				{
					case GraphState.Configuration:
						XmlHelper.AppendAttribute(xmlGraph, "State", "Configuration");
						break;

					case GraphState.Running:
						XmlHelper.AppendAttribute(xmlGraph, "State", "Running");
						break;

					case GraphState.Stopped:
						XmlHelper.AppendAttribute(xmlGraph, "State", "Stopped");
						break;

					case GraphState.Error:
						XmlHelper.AppendAttribute(xmlGraph, "State", "Error");
						break;
				}
			}
        }
    }
}
