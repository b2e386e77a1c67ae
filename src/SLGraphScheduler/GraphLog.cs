/*
 * Keeps a bounded, lock-guarded list of log entries and writes them into XML result nodes. Each
 * Add appends an entry and then drops the oldest once the count exceeds the capacity, so only the
 * newest entries stay. Save emits one Log element per entry in insertion order. GetLastLogTime
 * reports the newest entry's time, or the construction time when nothing is logged.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;

namespace SLGraphScheduler
{
    class GraphLog
    {
        private int _capacity;
        /// <summary>
        /// Time reported by GetLastLogTime while the list is empty, including after Clear.
        /// </summary>
        private DateTime _startTime;
        private List<LogString> _log = new List<LogString>();

        public GraphLog(int capacity)
        {
            _startTime = DateTime.Now;
            _capacity = capacity;
        }

        /// <summary>
        /// Removing index 0 after the add evicts the oldest entry: with capacity 3, a fourth Add
        /// leaves entries 2 to 4. A capacity of 0 drops each entry at once.
        /// </summary>
        public void Add(int code, String details)
        {
            lock (_log)
            {
                _log.Add(new LogString(code, details));
                if (_log.Count > _capacity)
                    _log.RemoveAt(0);
            }
        }

        public void Clear()
        {
            lock (_log)
            {
                _log.Clear();
            }
        }

        /// <summary>
        /// Lets XmlHelper split an error result string into a code and details, then stores them
        /// under the same eviction rule as Add(int, String). The parsing also runs under the lock.
        /// </summary>
        public void Add(String result)
        {
            lock (_log)
            {
                int code;
                String details;
                XmlHelper.GetErrorDescription(result, out code, out details);
                _log.Add(new LogString(code, details));
                if (_log.Count > _capacity)
                    _log.RemoveAt(0);
            }
        }

        internal void Save(XmlNode xmlResult)
        {
            // The lock keeps an Add or Clear on another thread from changing the list mid-loop.
            lock (_log)
            foreach (LogString entry in _log)
            {
                XmlNode x = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Log"));
                // Times are written as DateTime.ToBinary values in invariant culture, so a reader
                // can restore them, kind included, with DateTime.FromBinary.
                XmlHelper.AppendAttribute(x, "Time", entry.Time.ToBinary().ToString(CultureInfo.InvariantCulture));
                XmlHelper.AppendAttribute(x, "MessageCode", entry.MessageCode.ToString(CultureInfo.InvariantCulture));
                XmlHelper.AppendAttribute(x, "Details", entry.Details);
            }
        }

        internal void Save(XmlNode xmlResult, DateTime time)
        {
            lock (_log)
            foreach (LogString entry in _log)
            {
                XmlNode x = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Log"));
                XmlHelper.AppendAttribute(x, "Time", entry.Time.ToBinary().ToString(CultureInfo.InvariantCulture));
                XmlHelper.AppendAttribute(x, "MessageCode", entry.MessageCode.ToString(CultureInfo.InvariantCulture));
                XmlHelper.AppendAttribute(x, "Details", entry.Details);
            }

        }

        /// <summary>
        /// Writes the Time attribute onto xmlResult itself, not onto a child, and always returns
        /// true. The newest entry is the last in the list because Add appends.
        /// </summary>
        internal bool GetLastLogTime(XmlNode xmlResult)
        {
            lock (_log)
            {
                if (_log.Count > 0)
                    XmlHelper.AppendAttribute(xmlResult, "Time", _log[_log.Count - 1].Time.ToBinary().ToString(CultureInfo.InvariantCulture));
                else
                    XmlHelper.AppendAttribute(xmlResult, "Time", _startTime.ToBinary().ToString(CultureInfo.InvariantCulture));
            }
            return true;
        }

    }
}
