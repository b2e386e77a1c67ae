/*
 * Holds schedule entries, each tying a Task to time windows, and a polling thread that decides
 * every 100 ms which tasks should run. Each pass takes the scheduler's ModificationLock and then
 * the list's own lock. Under them it collects the tasks whose window contains the current local
 * time and marks every other task the scheduler enumerates for stopping; it starts and stops them
 * after releasing both locks. Code that takes both locks takes ModificationLock first. Entries
 * load from and save to XML, and client requests add, modify, remove and list them through
 * ProcessRequest.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.Diagnostics;


namespace SLGraphScheduler
{
  #region Class Schedule

  internal class Schedule : IDisposable
  {
    private bool _disposed = false;

    private SLGraphScheduler _scheduler;

    /// <summary>
    /// Schedule entries; the list is also the lock object for each read and change of it.
    /// </summary>
    private List<ScheduleTask> _tasks;

    /// <summary>
    /// Current polling thread; Start joins it before creating the next one.
    /// </summary>
    private Thread _scheduleThread;
    /// <summary>
    /// Wakes the polling thread from its 100 ms wait when Stop runs.
    /// </summary>
    private AutoResetEvent _stopThreadEvent;
    /// <summary>
    /// Loop condition; volatile because Start and Stop set it from other threads while the loop
    /// reads it.
    /// </summary>
    private volatile bool _bRunning;

    #region Constructor and Destructor

    internal Schedule(SLGraphScheduler scheduler)
    {
      _scheduler = scheduler;
      _tasks = new List<ScheduleTask>();
      _stopThreadEvent = new AutoResetEvent(false);
      _bRunning = false;
    }

    ~Schedule()
    {
      Dispose(false);
    }

    #endregion Constructor and Destructor

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      // Take yourself off of the Finalization queue
      // to prevent finalization code for this object
      // from executing a second time.
      GC.SuppressFinalize(this);
    }

    // Dispose(bool disposing) executes in two distinct scenarios.
    // If disposing equals true, the method has been called directly
    // or indirectly by a user's code. Managed and unmanaged resources
    // can be disposed.
    // If disposing equals false, the method has been called by the
    // runtime from inside the finalizer and you should not reference
    // other objects. Only unmanaged resources can be disposed.
    protected virtual void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!_disposed)
      {
        // If disposing equals true, dispose all managed
        // and unmanaged resources.
        if (disposing)
        {
          // Dispose managed resources.
          if (_stopThreadEvent != null)
          {
            // Only the wake-up event is closed here; the polling thread and the tasks are left to
            // Stop.
            _stopThreadEvent.Close();
          }
        }

        // Note disposing has been done.
        _disposed = true;
      }
    }
    #endregion IDisposable Members

    #region Main methods

    /// <summary>
    /// Thread entry; an exception out of WorkLoop is caught here and the thread ends.
    /// </summary>
    static void WorkFunc(Object obj)
    {
      try
      {
        Schedule schedule = obj as Schedule;
        if (schedule == null)
        {
          return;
        }
        schedule.WorkLoop();
      }
      catch { }
    }

    /// <summary>
    /// Returns the following weekday and wraps Saturday to Sunday; for example, Thursday gives
    /// Friday. The final return is reached only for values outside the seven named days.
    /// </summary>
    private DayOfWeek GetNextDay(DayOfWeek day)
    {
      switch (day)
      {
        case DayOfWeek.Friday:
          return DayOfWeek.Saturday;
        case DayOfWeek.Saturday:
          return DayOfWeek.Sunday;
        case DayOfWeek.Sunday:
          return DayOfWeek.Monday;
        case DayOfWeek.Monday:
          return DayOfWeek.Tuesday;
        case DayOfWeek.Tuesday:
          return DayOfWeek.Wednesday;
        case DayOfWeek.Wednesday:
          return DayOfWeek.Thursday;
        case DayOfWeek.Thursday:
          return DayOfWeek.Friday;
      }

      return DayOfWeek.Friday;
    }

    /// <summary>
    /// Both lists are reused across passes and cleared after each one. Start and Stop are called on
    /// the collected tasks on every pass, whether or not anything changed.
    /// </summary>
    private void WorkLoop()
    {
      List<Task> taskToStart = new List<Task>();
      List<Task> taskToStop = new List<Task>();

      Trace.WriteLine("Schedule::WorkLoop() in");

      while (_bRunning)
      {
        try
        {
          lock (_scheduler.ModificationLock)
          {
            // Find tasks to start
            lock (_tasks)
            {
              // Tasks to start come only from the schedule entries.
              CheckTasksToStart(taskToStart);

              // Find tasks to stop
              foreach (Task task in _scheduler.GetEnumerable())
              {
                if (!taskToStart.Contains(task))
                {
                  taskToStop.Add(task);
                }
              }
            }
          }

          // Starting and stopping run after both locks are released, so request threads that need
          // the locks are not held up while tasks change state.
          foreach (Task task in taskToStart)
          {
            task.Start();
          }

          foreach (Task task in taskToStop)
          {
            task.Stop();
          }
        }
        catch { }

        // An exception abandons the rest of that pass; clearing here makes the next pass start
        // empty either way.
        taskToStart.Clear();
        taskToStop.Clear();

        // The wait ends early when Stop sets the event; _bRunning is then false and the loop
        // exits.
        _stopThreadEvent.WaitOne(100, false);
      }
    }

    /// <summary>
    /// Uses local time from DateTime.Now and skips entries whose task is in Error. An entry without
    /// per-day descriptions goes to CheckDaily; an entry with descriptions is checked only against
    /// them, and its own StartTime, StopTime and Daily are not used.
    /// </summary>
    private void CheckTasksToStart(List<Task> taskToStart)
    {
      DateTime currTime = DateTime.Now;

      foreach (ScheduleTask st in _tasks)
      {
        if (st.State == TaskState.Error)
          continue;

        if (st.TaskTimeDescs.Count <= 0)
        {
          // General case - uses only first set of time
          CheckDaily(taskToStart, currTime, st);

          continue;
        }

        CheckTimeDescs(taskToStart, currTime, st);
      }
    }

    /// <summary>
    /// With Daily set, only the times of day of StartTime and StopTime count. Without it they are
    /// absolute moments, and DateTime.MinValue on either side means no bound. Example: not daily,
    /// StartTime MinValue and StopTime tomorrow, so the task is due from now until then.
    /// </summary>
    private static void CheckDaily(List<Task> taskToStart, DateTime currTime, ScheduleTask task)
    {
      // General case - uses only first set of time
      if (task.Daily)
      {
        TimeSpan taskTimeFirst = task.StartTime.TimeOfDay;
        TimeSpan taskTimeSecond = task.StopTime.TimeOfDay;

        // Times of day, not full dates, decide between a same-day window and one that wraps past
        // midnight.
        if (taskTimeFirst < taskTimeSecond)
        {
          // Example: start 08:00 and stop 17:00 make the task due from 08:00 up to, but not
          // including, 17:00.
          if (currTime.TimeOfDay >= taskTimeFirst && currTime.TimeOfDay < taskTimeSecond)
          {
            AddToStart(taskToStart, task.Task);
          }
        }
        else
        {
          // A start at or after the stop wraps midnight: 22:00 to 06:00 is due at 22:00 or later,
          // or before 06:00. Equal times make the window the whole day.
          if (currTime.TimeOfDay >= taskTimeFirst || currTime.TimeOfDay < taskTimeSecond)
          {
            AddToStart(taskToStart, task.Task);
          }
        }
      }
      else
      {
        if (task.StartTime == DateTime.MinValue || task.StartTime <= currTime)
        {
          if (task.StopTime == DateTime.MinValue || task.StopTime > currTime)
          {
            AddToStart(taskToStart, task.Task);
          }
        }
      }
    }

    /// <summary>
    /// Checks each description against the current weekday and, for a window that wraps midnight,
    /// against the morning after; the first match adds the task and ends the loop.
    /// </summary>
    private void CheckTimeDescs(List<Task> taskToStart, DateTime currTime, ScheduleTask task)
    {
      foreach (TaskTimeDesc desc in task.TaskTimeDescs)
      {
        TimeSpan taskTimeFirst = desc.StartTime.TimeOfDay;
        TimeSpan taskTimeSecond = desc.StopTime.TimeOfDay;

        if (desc.DayOfWeek == currTime.DayOfWeek)
        {
          // Same day
          if (taskTimeFirst < taskTimeSecond)
          {
            // Example: Monday 09:00 to 12:00 matches Monday 09:00 through 11:59.
            if (currTime.TimeOfDay >= taskTimeFirst && currTime.TimeOfDay < taskTimeSecond)
            {
              AddToStart(taskToStart, task.Task);
              break;
            }
          }
          else
          {
            // Spans midnight
            if (currTime.TimeOfDay >= taskTimeFirst)
            {
              AddToStart(taskToStart, task.Task);
              break;
            }
          }

          // A description for today never takes the next-day test.
          continue;
        }

        // The morning part of a window from the previous day. Example: Monday 22:00 to 02:00
        // matches Tuesday at 01:00 but not at 03:00. The strict comparison means equal start and
        // stop never reach into the next day.
        if ((GetNextDay(desc.DayOfWeek) == currTime.DayOfWeek) &&
            taskTimeSecond < taskTimeFirst &&
            currTime.TimeOfDay < taskTimeSecond)
        {
          // Spans midnight
          AddToStart(taskToStart, task.Task);
          break;
        }
      }
    }

    /// <summary>
    /// Keeps each task once, even when several entries or descriptions make it due.
    /// </summary>
    private static void AddToStart(List<Task> taskToStart, Task task)
    {
      if (!taskToStart.Contains(task))
      {
        taskToStart.Add(task);
      }
    }

    #endregion Main methods

    #region Service methods

    /// <summary>
    /// Writes one Task element per entry, keyed by the task's name. Times are ToBinary values in
    /// invariant digits, which keep the DateTime kind. MinValue times and false flags are left out,
    /// and LoadState reads their absence as those defaults. Entry Ids are not written, so entries
    /// get new Ids after a reload.
    /// </summary>
    internal void SaveState(XmlNode xmlNode)
    {
      lock (_tasks)
      {
        foreach (ScheduleTask task in _tasks)
        {
          XmlNode xmlTask = xmlNode.AppendChild(xmlNode.OwnerDocument.CreateElement("Task"));

          XmlHelper.AppendAttribute(xmlTask, "Name", task.Task.Name);
          if (task.StartTime != DateTime.MinValue)
          {
            XmlHelper.AppendAttribute(xmlTask, "StartTime", task.StartTime.ToBinary().ToString(CultureInfo.InvariantCulture));
          }
          if (task.StopTime != DateTime.MinValue)
          {
            XmlHelper.AppendAttribute(xmlTask, "StopTime", task.StopTime.ToBinary().ToString(CultureInfo.InvariantCulture));
          }
          if (task.Daily)
          {
            XmlHelper.AppendAttribute(xmlTask, "Daily", "1");
          }
          if (task.Weekly)
          {
            XmlHelper.AppendAttribute(xmlTask, "Weekly", "1");
          }

          foreach (TaskTimeDesc desc in task.TaskTimeDescs)
          {
            XmlNode xmlTimeDesc = xmlTask.AppendChild(xmlNode.OwnerDocument.CreateElement("TaskTimeDesc"));

            if (desc.StartTime != DateTime.MinValue)
            {
              XmlHelper.AppendAttribute(xmlTimeDesc, "StartTime", desc.StartTime.ToBinary().ToString(CultureInfo.InvariantCulture));
            }

            if (desc.StopTime != DateTime.MinValue)
            {
              XmlHelper.AppendAttribute(xmlTimeDesc, "StopTime", desc.StopTime.ToBinary().ToString(CultureInfo.InvariantCulture));
            }

            switch (desc.DayOfWeek)
            {
              case DayOfWeek.Monday:
                XmlHelper.AppendAttribute(xmlTimeDesc, "DayOfWeek", "Monday");
                break;
              case DayOfWeek.Tuesday:
                XmlHelper.AppendAttribute(xmlTimeDesc, "DayOfWeek", "Tuesday");
                break;
              case DayOfWeek.Wednesday:
                XmlHelper.AppendAttribute(xmlTimeDesc, "DayOfWeek", "Wednesday");
                break;
              case DayOfWeek.Thursday:
                XmlHelper.AppendAttribute(xmlTimeDesc, "DayOfWeek", "Thursday");
                break;
              case DayOfWeek.Friday:
                XmlHelper.AppendAttribute(xmlTimeDesc, "DayOfWeek", "Friday");
                break;
              case DayOfWeek.Saturday:
                XmlHelper.AppendAttribute(xmlTimeDesc, "DayOfWeek", "Saturday");
                break;
              case DayOfWeek.Sunday:
                XmlHelper.AppendAttribute(xmlTimeDesc, "DayOfWeek", "Sunday");
                break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Appends entries from Task elements without clearing the list first. An element whose Name
    /// matches no scheduler task is skipped, and any exception drops just that element. A missing
    /// or unknown DayOfWeek becomes Monday, and two descriptions for one day merge into one, with
    /// the later times kept by SetTime.
    /// </summary>
    internal void LoadState(XmlNode xmlSchedule)
    {
      lock (_tasks)
      {
        foreach (XmlNode xmlTask in xmlSchedule.ChildNodes)
        {
          if (xmlTask.NodeType != XmlNodeType.Element || xmlTask.Name != "Task")
          {
            continue;
          }

          try
          {
            XmlAttribute xmlAttribute = XmlHelper.GetAttributeByName(xmlTask, "Name");
            if (xmlAttribute == null)
            {
              continue;
            }
            Task tsk = _scheduler.GetTaskByName(xmlAttribute.Value);
            if (tsk == null)
            {
              continue;
            }

            DateTime startTime;
            XmlAttribute xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "StartTime");
            if (xmlTimeAttribute != null)
            {
              // Convert.ToInt64 throws on text that is not a whole number, and the catch below
              // drops this element.
              startTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
            }
            else
            {
              startTime = DateTime.MinValue;
            }

            DateTime stopTime;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "StopTime");
            if (xmlTimeAttribute != null)
            {
              stopTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
            }
            else
            {
              stopTime = DateTime.MinValue;
            }

            bool daily = false;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "Daily");
            if (xmlTimeAttribute != null && xmlTimeAttribute.Value == "1")
            {
              daily = true;
            }

            bool weekly = false;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "Weekly");
            if (xmlTimeAttribute != null && xmlTimeAttribute.Value == "1")
            {
              weekly = true;
            }

            ScheduleTask task = new ScheduleTask(tsk, startTime, stopTime, daily, weekly);

            foreach (XmlNode xmlDesc in xmlTask.ChildNodes)
            {
              if (xmlDesc.NodeType != XmlNodeType.Element || xmlDesc.Name != "TaskTimeDesc")
              {
                continue;
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "StartTime");
              startTime = DateTime.MinValue;
              if (xmlTimeAttribute != null)
              {
                startTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "StopTime");
              stopTime = DateTime.MinValue;
              if (xmlTimeAttribute != null)
              {
                stopTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "DayOfWeek");
              DayOfWeek day = DayOfWeek.Monday;
              if (xmlTimeAttribute != null)
              {
                if (xmlTimeAttribute.Value == "Monday")
                {
                  day = DayOfWeek.Monday;
                }
                else if (xmlTimeAttribute.Value == "Tuesday")
                {
                  day = DayOfWeek.Tuesday;
                }
                else if (xmlTimeAttribute.Value == "Wednesday")
                {
                  day = DayOfWeek.Wednesday;
                }
                else if (xmlTimeAttribute.Value == "Thursday")
                {
                  day = DayOfWeek.Thursday;
                }
                else if (xmlTimeAttribute.Value == "Friday")
                {
                  day = DayOfWeek.Friday;
                }
                else if (xmlTimeAttribute.Value == "Saturday")
                {
                  day = DayOfWeek.Saturday;
                }
                else if (xmlTimeAttribute.Value == "Sunday")
                {
                  day = DayOfWeek.Sunday;
                }
              }
              task.SetTime(day, startTime, stopTime);
            }

            _tasks.Add(task);
          }
          catch { }
        }
      }
    }

    /// <summary>
    /// Removes every entry for the task. Each removal restarts the scan, because a List cannot
    /// change while foreach walks it. Example: three entries for the task take three removals plus
    /// one final clean scan.
    /// </summary>
    internal void RemoveAllTasks(Task task)
    {
      lock (_tasks)
      {
        bool bRes = true;
        while (bRes)
        {
          bRes = false;

          foreach (ScheduleTask st in _tasks)
          {
            if (st.Task == task)
            {
              _tasks.Remove(st);
              bRes = true;
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Compares references; true when any entry uses this exact task.
    /// </summary>
    internal bool ContainsTask(Task task)
    {
      lock (_tasks)
      {
        foreach (ScheduleTask st in _tasks)
        {
          if (st.Task == task)
          {
            return true;
          }
        }
      }

      return false;
    }
    #endregion Service methods


    /// <summary>
    /// Handles only an object named Schedule, matched case-sensitively. The first Request element
    /// is dispatched and its serialized Result returned; a missing Request attribute or an unknown
    /// name gives false with an empty result. A request with no Request element gives true and an
    /// empty result.
    /// </summary>
    internal bool ProcessRequest(System.Xml.XmlNode xmlObj, string request, out string result)
    {
      result = "";
      if (xmlObj.Name != "Schedule")
      {
        return false;
      }

      XmlDocument xmlRequestDoc = new XmlDocument();
      xmlRequestDoc.LoadXml(request);

      foreach (XmlNode xmlRequest in xmlRequestDoc.ChildNodes)
      {
        if (xmlRequest.NodeType != XmlNodeType.Element || xmlRequest.Name != "Request")
        {
          continue;
        }

        XmlAttribute xmlReqAttribute = XmlHelper.GetAttributeByName(xmlRequest, "Request");
        if (xmlReqAttribute == null)
        {
          return false;
        }

        XmlDocument xmlResultDoc = new XmlDocument();
        XmlNode xmlResult = xmlResultDoc.AppendChild(xmlResultDoc.CreateElement("Result"));

        bool bRes = false;
        if (xmlReqAttribute.Value == "ListTasks")
        {
          bRes = ListTasks(xmlResult);
        }
        else if (xmlReqAttribute.Value == "AddTask")
        {
          bRes = AddTask(xmlRequest, xmlResult);
        }
        else if (xmlReqAttribute.Value == "RemoveTask")
        {
          bRes = RemoveTask(xmlRequest);
        }
        else if (xmlReqAttribute.Value == "ModifyTask")
        {
          bRes = ModifyTask(xmlRequest);
        }
        else
        {
          return false;
        }

        // The Result is returned even when the handler failed; only AddTask and ListTasks put
        // content in it.
        result = XmlHelper.WriteToString(xmlResultDoc);
        return bRes;
      }

      return true;
    }

    /// <summary>
    /// For each Task child, finds the entry by its Id Guid, replaces its absolute times and flags,
    /// then clears and rebuilds its per-day descriptions from the TaskTimeDesc children. It returns
    /// false at the first Task with a missing or unknown Id; earlier Task children stay changed and
    /// SetModified is not called. new Guid throws on text that is not a Guid.
    /// </summary>
    private bool ModifyTask(XmlNode xmlRequest)
    {
      lock (_scheduler.ModificationLock)
      {
        lock (_tasks)
        {
          foreach (XmlNode xmlTask in xmlRequest.ChildNodes)
          {
            if (xmlTask.NodeType != XmlNodeType.Element || xmlTask.Name != "Task")
            {
              continue;
            }

            XmlAttribute xmlTaskAttribute = XmlHelper.GetAttributeByName(xmlTask, "Id");
            if (xmlTaskAttribute == null)
            {
              return false;
            }

            DateTime startTime;
            XmlAttribute xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "StartTime");
            startTime = DateTime.MinValue;
            if (xmlTimeAttribute != null)
            {
              startTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
            }

            DateTime stopTime;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "StopTime");
            stopTime = DateTime.MinValue;
            if (xmlTimeAttribute != null)
            {
              stopTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
            }

            bool daily = false;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "Daily");
            if (xmlTimeAttribute != null && xmlTimeAttribute.Value == "1")
            {
              daily = true;
            }

            bool weekly = false;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "Weekly");
            if (xmlTimeAttribute != null && xmlTimeAttribute.Value == "1")
            {
              weekly = true;
            }

            ScheduleTask task = FindTask(new Guid(xmlTaskAttribute.Value));
            if (task == null)
            {
              return false;
            }
            // Descriptions are cleared after the new times are set, so an entry sent without
            // TaskTimeDesc children falls back to CheckDaily.
            task.SetTime(startTime, stopTime, daily, weekly);
            task.RemoveAllTime();

            foreach (XmlNode xmlDesc in xmlTask.ChildNodes)
            {
              if (xmlDesc.NodeType != XmlNodeType.Element || xmlDesc.Name != "TaskTimeDesc")
              {
                continue;
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "StartTime");
              startTime = DateTime.MinValue;
              if (xmlTimeAttribute != null)
              {
                startTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "StopTime");
              stopTime = DateTime.MinValue;
              if (xmlTimeAttribute != null)
              {
                stopTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "DayOfWeek");
              DayOfWeek day = DayOfWeek.Monday;
              if (xmlTimeAttribute != null)
              {
                if (xmlTimeAttribute.Value == "Monday")
                {
                  day = DayOfWeek.Monday;
                }
                else if (xmlTimeAttribute.Value == "Tuesday")
                {
                  day = DayOfWeek.Tuesday;
                }
                else if (xmlTimeAttribute.Value == "Wednesday")
                {
                  day = DayOfWeek.Wednesday;
                }
                else if (xmlTimeAttribute.Value == "Thursday")
                {
                  day = DayOfWeek.Thursday;
                }
                else if (xmlTimeAttribute.Value == "Friday")
                {
                  day = DayOfWeek.Friday;
                }
                else if (xmlTimeAttribute.Value == "Saturday")
                {
                  day = DayOfWeek.Saturday;
                }
                else if (xmlTimeAttribute.Value == "Sunday")
                {
                  day = DayOfWeek.Sunday;
                }
              }
              task.SetTime(day, startTime, stopTime);
            }
          }
        }
        _scheduler.SetModified();
      }

      return true;
    }

    /// <summary>
    /// Removes each entry named by Id. A missing or unknown Id returns false at once; earlier
    /// removals stay and SetModified is not called.
    /// </summary>
    private bool RemoveTask(XmlNode xmlRequest)
    {
      lock (_scheduler.ModificationLock)
      {
        lock (_tasks)
        {
          foreach (XmlNode xmlTask in xmlRequest.ChildNodes)
          {
            if (xmlTask.NodeType != XmlNodeType.Element || xmlTask.Name != "Task")
            {
              continue;
            }

            XmlAttribute xmlTaskAttribute = XmlHelper.GetAttributeByName(xmlTask, "Id");
            if (xmlTaskAttribute == null)
            {
              return false;
            }

            ScheduleTask find = FindTask(new Guid(xmlTaskAttribute.Value));
            if (find == null)
            {
              return false;
            }

            // Removing here does not disturb the loop, which walks the request's XML nodes rather
            // than _tasks.
            _tasks.Remove(find);
          }
        }
        _scheduler.SetModified();
      }
      return true;
    }

    /// <summary>
    /// Creates one entry per Task child, looks the task up by the name in its Task attribute, and
    /// writes each new entry's Guid into the result. A missing or unknown name returns false, and
    /// entries added before it remain in the list and in the result.
    /// </summary>
    private bool AddTask(XmlNode xmlRequest, XmlNode xmlResult)
    {
      lock (_scheduler.ModificationLock)
      {
        lock (_tasks)
        {
          foreach (XmlNode xmlTask in xmlRequest.ChildNodes)
          {
            if (xmlTask.NodeType != XmlNodeType.Element || xmlTask.Name != "Task")
            {
              continue;
            }

            XmlAttribute xmlTaskAttribute = XmlHelper.GetAttributeByName(xmlTask, "Task");
            if (xmlTaskAttribute == null)
            {
              return false;
            }

            // One task may get several entries; nothing here checks for duplicates.
            Task task = _scheduler.GetTaskByName(xmlTaskAttribute.Value);
            if (task == null)
            {
              return false;
            }

            DateTime startTime;
            XmlAttribute xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "StartTime");
            startTime = DateTime.MinValue;
            if (xmlTimeAttribute != null)
            {
              startTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
            }

            DateTime stopTime;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "StopTime");
            stopTime = DateTime.MinValue;
            if (xmlTimeAttribute != null)
            {
              stopTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
            }

            bool daily = false;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "Daily");
            if (xmlTimeAttribute != null && xmlTimeAttribute.Value == "1")
            {
              daily = true;
            }

            bool weekly = false;
            xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlTask, "Weekly");
            if (xmlTimeAttribute != null && xmlTimeAttribute.Value == "1")
            {
              weekly = true;
            }


            ScheduleTask scTask = new ScheduleTask(task, startTime, stopTime, daily, weekly);

            foreach (XmlNode xmlDesc in xmlTask.ChildNodes)
            {
              if (xmlDesc.NodeType != XmlNodeType.Element || xmlDesc.Name != "TaskTimeDesc")
              {
                continue;
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "StartTime");
              startTime = DateTime.MinValue;
              if (xmlTimeAttribute != null)
              {
                startTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "StopTime");
              stopTime = DateTime.MinValue;
              if (xmlTimeAttribute != null)
              {
                stopTime = DateTime.FromBinary(Convert.ToInt64(xmlTimeAttribute.Value, CultureInfo.InvariantCulture));
              }

              xmlTimeAttribute = XmlHelper.GetAttributeByName(xmlDesc, "DayOfWeek");
              DayOfWeek day = DayOfWeek.Monday;
              if (xmlTimeAttribute != null)
              {
                if (xmlTimeAttribute.Value == "Monday")
                {
                  day = DayOfWeek.Monday;
                }
                else if (xmlTimeAttribute.Value == "Tuesday")
                {
                  day = DayOfWeek.Tuesday;
                }
                else if (xmlTimeAttribute.Value == "Wednesday")
                {
                  day = DayOfWeek.Wednesday;
                }
                else if (xmlTimeAttribute.Value == "Thursday")
                {
                  day = DayOfWeek.Thursday;
                }
                else if (xmlTimeAttribute.Value == "Friday")
                {
                  day = DayOfWeek.Friday;
                }
                else if (xmlTimeAttribute.Value == "Saturday")
                {
                  day = DayOfWeek.Saturday;
                }
                else if (xmlTimeAttribute.Value == "Sunday")
                {
                  day = DayOfWeek.Sunday;
                }
              }
              scTask.SetTime(day, startTime, stopTime);
            }

            _tasks.Add(scTask);

            XmlNode xmlTaskId = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Task"));
            XmlHelper.AppendAttribute(xmlTaskId, "Id", scTask.Id.ToString());
          }
        }
        _scheduler.SetModified();
      }
      return true;
    }

    /// <summary>
    /// Lists each entry's Id, task name and current task state, with times and descriptions in the
    /// attribute form that AddTask and ModifyTask read.
    /// </summary>
    private bool ListTasks(XmlNode xmlResult)
    {
      lock (_scheduler.ModificationLock)
      {
        lock (_tasks)
        {
          foreach (ScheduleTask st in _tasks)
          {
            XmlNode xmlTask = xmlResult.AppendChild(xmlResult.OwnerDocument.CreateElement("Task"));
            XmlHelper.AppendAttribute(xmlTask, "Id", st.Id.ToString());
            XmlHelper.AppendAttribute(xmlTask, "Task", st.Task.Name);
            XmlHelper.AppendAttribute(xmlTask, "State", st.State.ToString());
            if (st.StartTime != DateTime.MinValue)
            {
              XmlHelper.AppendAttribute(xmlTask, "StartTime", st.StartTime.ToBinary().ToString(CultureInfo.InvariantCulture));
            }
            if (st.StopTime != DateTime.MinValue)
            {
              XmlHelper.AppendAttribute(xmlTask, "StopTime", st.StopTime.ToBinary().ToString(CultureInfo.InvariantCulture));
            }
            if (st.Daily)
            {
              XmlHelper.AppendAttribute(xmlTask, "Daily", "1");
            }
            if (st.Weekly)
            {
              XmlHelper.AppendAttribute(xmlTask, "Weekly", "1");
            }

            foreach (TaskTimeDesc desc in st.TaskTimeDescs)
            {
              XmlNode xmlDesc = xmlTask.AppendChild(xmlResult.OwnerDocument.CreateElement("TaskTimeDesc"));

              if (desc.StartTime != DateTime.MinValue)
              {
                XmlHelper.AppendAttribute(xmlDesc, "StartTime", desc.StartTime.ToBinary().ToString(CultureInfo.InvariantCulture));
              }

              if (desc.StopTime != DateTime.MinValue)
              {
                XmlHelper.AppendAttribute(xmlDesc, "StopTime", desc.StopTime.ToBinary().ToString(CultureInfo.InvariantCulture));
              }

              if (desc.DayOfWeek == DayOfWeek.Monday)
              {
                XmlHelper.AppendAttribute(xmlDesc, "DayOfWeek", "Monday");
              }
              else if (desc.DayOfWeek == DayOfWeek.Tuesday)
              {
                XmlHelper.AppendAttribute(xmlDesc, "DayOfWeek", "Tuesday");
              }
              else if (desc.DayOfWeek == DayOfWeek.Wednesday)
              {
                XmlHelper.AppendAttribute(xmlDesc, "DayOfWeek", "Wednesday");
              }
              else if (desc.DayOfWeek == DayOfWeek.Thursday)
              {
                XmlHelper.AppendAttribute(xmlDesc, "DayOfWeek", "Thursday");
              }
              else if (desc.DayOfWeek == DayOfWeek.Friday)
              {
                XmlHelper.AppendAttribute(xmlDesc, "DayOfWeek", "Friday");
              }
              else if (desc.DayOfWeek == DayOfWeek.Saturday)
              {
                XmlHelper.AppendAttribute(xmlDesc, "DayOfWeek", "Saturday");
              }
              else if (desc.DayOfWeek == DayOfWeek.Sunday)
              {
                XmlHelper.AppendAttribute(xmlDesc, "DayOfWeek", "Sunday");
              }
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Linear search by Id that returns null when nothing matches; its callers hold the _tasks
    /// lock.
    /// </summary>
    private ScheduleTask FindTask(Guid id)
    {
      foreach (ScheduleTask task in _tasks)
      {
        if (task.Id == id)
        {
          return task;
        }
      }

      return null;
    }

    #region SLGraphScheduler interface

    /// <summary>
    /// Clears the flag and wakes the thread, then calls Stop once per entry, so a task with two
    /// entries is stopped twice. It does not wait for the thread; Start does.
    /// </summary>
    internal bool Stop()
    {
      _bRunning = false;
      _stopThreadEvent.Set();

      lock (_tasks)
      {
        foreach (ScheduleTask st in _tasks)
        {
          st.Task.Stop();
        }
      }

      return true;
    }

    internal bool Start()
    {
      // Also serves as a restart: the running loop and every scheduled task are stopped first.
      Stop();
      // The old loop ends before the flag is set again, so only one loop polls.
      if (_scheduleThread != null)
        _scheduleThread.Join();

      _bRunning = true;
      _scheduleThread = new Thread(WorkFunc);
      _scheduleThread.Start(this);

      return true;
    }
    #endregion SLGraphScheduler interface
  }
  #endregion Class Schedule
}
