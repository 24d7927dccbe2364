using System;
using System.Threading;
using RALRAREX.Logging.Logging;

namespace RALRAREX.Logging.Threads
{
    /// <summary>
    /// Common contract for a worker thread or task. As an ILoggingNode, each worker logs under its
    /// own name.
    /// </summary>
    public interface IThreadOrTask : ILoggingNode
    {
        void AddObjectToPulseOnStop(object obj);

        event Action<IThreadOrTask> FlaggedToStop;

        /// <summary>
        /// If true, thread or task has been flagged to stop. 
        /// However, the thread can still be running.
        /// </summary>
        bool IsRunningState { get; }

        string NameAndId { get; }

        /// <summary>
        /// Priority, must be set before calling Start() to have effect
        /// </summary>
        ThreadPriority Priority { get; set; }

        /// <summary>
        /// Time delay between restarts of thread after exception
        /// </summary>
        int RestartDelaySec { get; set; }

        void FlagToStop();

        void Start();

        MThreadState State { get; }

        void StopAndJoin();

        /// <summary>
        /// The default of -1 milliseconds equals the value of Timeout.Infinite.
        /// </summary>
        void WaitIfThreadInRunningState(int milliseconds = -1);
        void WaitIfThreadInRunningState(TimeSpan span);
        void Wakeup();
    }
}
