/*
 * Identifies a session by a new Guid and reports it alive until its timeout passes since creation
 * or the last renewal.
 */
using System;

namespace SLGraphScheduler
{
  internal class Session
  {
    private TimeSpan TimeOut { get; set; } = TimeSpan.FromSeconds(10);

    private System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();

    internal Session(int secondsToDeath)
    {
      Id = Guid.NewGuid();
      TimeOut = TimeSpan.FromSeconds(secondsToDeath);
    }

    public Guid Id { get; }

    internal void UpdateDeathTime(int secondsToDeath)
    {
      TimeOut = TimeSpan.FromSeconds(secondsToDeath);
      timer.Restart();
    }
    internal bool IsStillAlive()
    {
      // Zero or negative seconds make it dead at once.
      return timer.Elapsed < TimeOut;
    }
  }
}
