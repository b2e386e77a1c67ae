/*
 * Defines a schedule entry, which holds a Task, absolute start and stop times, Daily and Weekly
 * flags and per-weekday windows, and defines the window type itself. SetTime keeps one window per
 * day. Each entry gets a fresh Guid when built, and requests use it to find the entry.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace SLGraphScheduler
{
    class ScheduleTask
    {
        Guid _id = Guid.NewGuid();
		List<TaskTimeDesc> _taskTimeDescs = new List<TaskTimeDesc>();

        internal ScheduleTask(Task task, DateTime startTime, DateTime stopTime, bool bDaily, bool bWeekly)
        {
            this.Task = task;
            StartTime = startTime;
            StopTime = stopTime;
            Weekly = bWeekly;
            Daily = bDaily;
        }

		/// <summary>
		/// Leaves both times at DateTime.MinValue and both flags false.
		/// </summary>
		internal ScheduleTask(Task task)
		{
			this.Task = task;
		}

		internal Guid Id { get { return _id; } }
        internal Task Task { get; private set; }
        internal List<TaskTimeDesc> TaskTimeDescs { get { return _taskTimeDescs; } }
        internal DateTime StartTime { get; private set; }
        internal DateTime StopTime { get; private set; }
        internal bool Daily { get; private set; }
        /// <summary>
        /// Read live from the task, never stored.
        /// </summary>
        internal TaskState State {get { return Task.State; }}
        internal bool Weekly { get; private set; }

        internal bool SetTime(DateTime startTime, DateTime stopTime, bool bDaily, bool bWeekly)
        {			
			StartTime = startTime;
            StopTime = stopTime;
            Daily = bDaily;
            Weekly = bWeekly;

			return true;
        }

		/// <summary>
		/// Replaces an existing window for the day in place, otherwise appends one. Example:
		/// setting Monday twice leaves one Monday window holding the second times.
		/// </summary>
		internal bool SetTime(DayOfWeek dayOfWeek, DateTime startTime, DateTime stopTime)
		{
			foreach(TaskTimeDesc taskTime in TaskTimeDescs)
			{
				if (taskTime.DayOfWeek == dayOfWeek)
				{
					taskTime.StartTime = startTime;
					taskTime.StopTime = stopTime;
					return true;
				}
			}
			TaskTimeDesc taskTimeDesc = new TaskTimeDesc(dayOfWeek, startTime, stopTime);
			TaskTimeDescs.Add(taskTimeDesc);
			return true;
		}

		internal void RemoveAllTime()
		{
			TaskTimeDescs.Clear();
		}

		/// <summary>
		/// Removes the first window for the day; returning right after RemoveAt means the loop
		/// never continues over the changed list.
		/// </summary>
		internal bool RemoveTime(DayOfWeek dayOfWeek)
		{
			int i=0;
			foreach (TaskTimeDesc taskTimeDesc in TaskTimeDescs)
			{
				if (taskTimeDesc.DayOfWeek == dayOfWeek)
				{
					TaskTimeDescs.RemoveAt(i);
					return true;
				}

				i++;
			}
			// Not found
			return false;
		}
	}

	class TaskTimeDesc
	{
		DayOfWeek _dayOfWeek;
		DateTime _startTime;
		DateTime _stopTime;

		internal TaskTimeDesc(DayOfWeek dayOfWeek, DateTime startTime, DateTime stopTime)
		{
			this._dayOfWeek = dayOfWeek;
			this._startTime = startTime;
			this._stopTime = stopTime;
		}


		internal DayOfWeek DayOfWeek
		{
			get
			{
				return _dayOfWeek;
			}

			set
			{
				_dayOfWeek = value;
			}
		}

		internal DateTime StartTime
		{
			get
			{
				return _startTime;
			}

			set
			{
				_startTime = value;
			}
		}

		internal DateTime StopTime
		{
			get
			{
				return _stopTime;
			}

			set
			{
				_stopTime = value;
			}
		}
	}

}
