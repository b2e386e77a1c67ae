/*
 * Names used in the scheduler's XML: element names, attribute names, and the operation values
 * carried in a Request attribute, shared by requests, results and saved state. Each value equals
 * its constant's name except InputProgram, whose value is "Program". Request handlers compare
 * against these values ordinally and case-sensitively, and saved task state is written and read
 * with them, so changing a value changes the format that clients and saved files must use.
 */
using System;

namespace SLGraphScheduler
{
	internal class XmlTags
	{
        /// <summary>
        /// Operation value handled by Task.ProcessRequest; the Request attribute must equal it
        /// exactly.
        /// </summary>
        public const string AddGraph = "AddGraph";
        public const string AddInputDevice = "AddInputDevice";
		public const string AddLink = "AddLink";
		public const string AddOutputDevice = "AddOutputDevice";
		public const string Address = "Address";
        public const string AddTask = "AddTask";
		public const string BeginConfiguration = "BeginConfiguration";
		public const string BeginTransaction = "BeginTransaction";
		public const string CancelTransaction = "CancelTransaction";
		public const string ChangeInputProgram = "ChangeInputProgram";
		public const string CheckChanges = "CheckChanges";
		public const string Configuration = "Configuration";
		public const string CreateGraph = "CreateGraph";
        public const string CreateTask = "CreateTask";
        public const string CreationPurpose = "CreationPurpose";
        public const string Daily = "Daily";
		public const string DeleteGraph = "DeleteGraph";
		public const string DeleteOtherGraph = "DeleteOtherGraph";
        public const string DeleteTask = "DeleteTask";
		/// <summary>
		/// ListGraphs writes this element name and SetGraphDependencies reads it, so both ends must
		/// keep this exact spelling.
		/// </summary>
		public const string Dependecy = "Dependecy";
        /// <summary>
        /// Attribute holding free-text error details next to MessageCode on a Result element.
        /// </summary>
        public const string Details = "Details";
        public const string Encoder = "Encoder";
        public const string Splicer = "Splicer";
        public const string EndConfiguration = "EndConfiguration";
		public const string EndTransaction = "EndTransaction"; 
		public const string Error = "Error";
        /// <summary>
        /// Attribute holding the numeric error code, written in invariant culture.
        /// </summary>
        public const string MessageCode = "MessageCode";
        public const string GetConfiguration = "GetConfiguration";
        public const string GetCPUUsage = "GetCPUUsage";
        public const string GetEncoderConfig = "GetEncoderConfig";
        public const string GetEncoderPresetConfig = "GetEncoderPresetConfig";
        public const string GetLog = "GetLog";
        public const string GetLastLogTime = "GetLastLogTime";
        public const string GetState = "GetState";
		/// <summary>
		/// Used as an element name in ListGraphs output and saved state, and as an attribute naming
		/// a graph in SetGraphDependencies requests and Dependecy elements.
		/// </summary>
		public const string Graph = "Graph";
		public const string GraphManager = "GraphManager";
		public const string GraphScheduler = "GraphScheduler";
		public const string Id = "Id";
        public const string InputDevice = "InputDevice";
        public const string InputProgram = "Program";
        public const string LoadGraph = "LoadGraph";
		public const string Log = "Log";
        public const string ListSplicers = "ListSplicers";
        public const string ListEncoders = "ListEncoders";
		public const string ListGraphs = "ListGraphs";
		public const string ListInputDevices = "ListInputDevices";
		public const string ListLicences = "ListLicences";
		public const string ListLinks = "ListLinks";
		public const string ListOthersGraphs = "ListOthersGraphs";
		public const string ListOutputDevices = "ListOutputDevices";
		public const string ListProgram = "ListProgram";
		public const string ListServers = "ListServers";
		public const string ListTitleEngines = "ListTitleEngines";
        public const string ListTasks = "ListTasks";
        public const string ModifyTask = "ModifyTask";
        /// <summary>
        /// Attribute naming a task or a graph; graph lookups pair it with Server and ignore case.
        /// </summary>
        public const string Name = "Name";
		public const string OutputDevice = "OutputDevice";
		public const string OutputProgram = "OutputProgram";
		public const string ParseProgram = "ParseProgram";
        public const string RestartGraph = "RestartGraph";
        public const string RemoveGraph = "RemoveGraph";
		public const string RemoveInputDevice = "RemoveInputDevice";
		public const string RemoveLink = "RemoveLink";
		public const string RemoveOutputDevice = "RemoveOutputDevice";
        public const string RemoveTask = "RemoveTask";
        /// <summary>
        /// Used both as the root element name and as the attribute on that element that names the
        /// operation.
        /// </summary>
        public const string Request = "Request";
        /// <summary>
        /// Root element of every response; GetErrorDescription finds it ignoring case.
        /// </summary>
        public const string Result = "Result";
        public const string Running = "Running";
        public const string Save = "Save";
        public const string SavingTime = "SavingTime";
        public const string Schedule = "Schedule";
        /// <summary>
        /// Attribute naming a graph's server; a graph is located only by this together with its
        /// name.
        /// </summary>
        public const string Server = "Server";
        public const string Servers = "Servers";
        public const string SetConfiguration = "SetConfiguration";
        public const string SetCPUUsage = "SetCPUUsage";
        public const string SetGraphDependencies = "SetGraphDependencies";
        public const string StartTime = "StartTime";
        public const string State = "State";
        public const string Stopped = "Stopped";
        public const string StopTime = "StopTime";
        public const string Task = "Task";
        public const string Tasks = "Tasks";
		public const string Time = "Time";
		public const string TitleEngine = "TitleEngine";
		public const string True = "True";
        public const string TaskTimeDesc = "TaskTimeDesc";
        public const string DayOfWeek = "DayOfWeek";
        public const string Monday = "Monday";
        public const string Tuesday = "Tuesday";
        public const string Wednesday = "Wednesday";
        public const string Thursday = "Thursday";
        public const string Friday = "Friday";
        public const string Saturday = "Saturday";
        public const string Sunday = "Sunday";
        public const string Weekly = "Weekly";
        /// <summary>
        /// Task attribute giving the seconds between start retries; 60 when absent or unparsable.
        /// </summary>
        public const string TryInterval = "TryInterval";
        public const string ProcessId = "ProcessId";
        public const string ClearLog = "ClearLog";
        public const string OperationTimeout = "OperationTimeout";
        public const string Provider = "Provider";

        /// <summary>
        /// Private constructor; the class only holds constants.
        /// </summary>
        private XmlTags()
		{}
	}
}
