/*
 * Holds one log entry, a message code and details, stamped with local time when constructed.
 */
using System;

namespace SLGraphScheduler
{
  internal class LogString
  {
    public LogString(int msgCode, string details)
    {
      Time = DateTime.Now;
      MessageCode = msgCode;
      Details = details;
    }
    public DateTime Time { get; }

    public int MessageCode { get; }

    public string Details { get; }
  }
}
