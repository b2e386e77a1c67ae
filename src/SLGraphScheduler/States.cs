/*
 * Lifecycle states for single graphs and for whole tasks, each with explicit integer values.
 */
namespace SLGraphScheduler
{
    public enum GraphState
    {
        Configuration = 0,
        Running = 1,
        Stopped = 2,
        Error = 3
    }

    internal enum TaskState
    {
        Stopped = 0,
        Running = 1,
        Error = 2
    }
}
