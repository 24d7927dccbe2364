/*
 * Runs a supplied worker delegate on a thread-pool Task under a small state machine. Start moves
 * Ready to Running, FlagToStop moves Running to Stopping and wakes waiters, Go ends in
 * ReadyToJoin, and StopAndJoin waits for the task and returns to Ready, so the same instance can
 * be started again. The worker runs again after an exception unless RestartDelaySec is negative or
 * a stop was flagged, and a normal return ends it. _stateLock guards transitions and is also the
 * monitor the worker sleeps on, so a stop request cuts short any wait made through
 * WaitIfThreadInRunningState.
 */
using RALRAREX.Logging.Exceptions;
using RALRAREX.Logging.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;

namespace RALRAREX.Logging.Threads
{
    /// <summary>a simple generic task</summary>
    public class MTask : IThreadOrTask, ILoggingNode
    {
        private Task _task;

        private MThreadGo _goMethod;

        private string _customName;

        /// <summary>Events are not threadsafe. Lock must be acquired before call Invoke() async</summary>
        public event Action<IThreadOrTask> FlaggedToStop;

        /// <summary>
        /// Restarted on each FlagToStop call and read by StopAndJoin to report join time; null
        /// until FlagToStop is first called.
        /// </summary>
        private Stopwatch _flagToStopSW;

        public object Owner { get; private set; }

        /// <summary>
        /// if RestartDelaySec &lt; 0 do not restart when IsRunning is over
        /// </summary>
        public int RestartDelaySec { get; set; }
        public MThreadState State { get; private set; }

        public LogProvider LogProvider { get; private set; }

        private string _NameAndId;
        private object _NameAndIdLocker = new object();
        /// <summary>
        /// Read from other threads while Go rewrites it, hence the lock.
        /// </summary>
        public string NameAndId
        {
            get
            {
                lock (_NameAndIdLocker)
                {
                    return _NameAndId;
                }
            }
            set
            {
                lock (_NameAndIdLocker)
                {
                    _NameAndId = value;
                }
            }
        }

        public string Name
        {
            get
            {
                return NameAndId;
            }
        }

        /// <summary>
        /// Set by Go once it runs, so StopAndJoin never waits on a task that has not begun and logs
        /// the final NameAndId.
        /// </summary>
        private AutoResetEvent _threadStarted = new AutoResetEvent(false);

        /// <summary>Only relevant when thread was started</summary>
        static long _activeTasks = 0;

        /// <summary>
        /// Objects the worker may block on with Monitor.Wait; pulsing them on stop lets it see the
        /// Stopping state without sitting out its own timeout.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentQueue<object> _objectsToPulseOnStop = new System.Collections.Concurrent.ConcurrentQueue<object>();

        private object _stateLock = new object();

        public MTask(MThreadGo go, int restartDelaySec, string name, object owner)
        {
            _customName = name;
            // e.g. an owner of type Server and the name "Poll" give "[Server:Poll:--]"; Go later
            // puts the thread id in the last slot.
            NameAndId = "[" + owner?.GetType().Name + ":" + _customName + ":--]";

            _goMethod = go;

            LogProvider = new LogProvider(this);

            State = MThreadState.Ready;

            RestartDelaySec = restartDelaySec;

            Owner = owner;

            Priority = ThreadPriority.Normal;
        }

        public void WaitIfThreadInRunningState(int milliseconds = -1)
        {
            lock (_stateLock)
            {
                if (State != MThreadState.Running)
                {
                    return;
                }

                // Monitor.Wait releases _stateLock while blocked and returns on timeout or on a
                // PulseAll from FlagToStop or Wakeup; -1 waits with no limit. The result is
                // discarded, so callers must check IsRunningState again.
                bool waked = Monitor.Wait(_stateLock, milliseconds);
            }
        }

        public void WaitIfThreadInRunningState(TimeSpan span)
        {
            lock (_stateLock)
            {
                if (State != MThreadState.Running)
                {
                    return;
                }

                bool waked = Monitor.Wait(_stateLock, span);
            }
        }

        public void FlagToStop()
        {
            lock (_stateLock)
            {
                // Restarted on every call, even when no transition follows.
                _flagToStopSW = Stopwatch.StartNew();

                if (State == MThreadState.Running)
                {
                    State = MThreadState.Stopping;

                    // Handlers run on the caller's thread while _stateLock is held.
                    if (FlaggedToStop != null)
                        FlaggedToStop(this);

                    Monitor.PulseAll(_stateLock);
                    LogProvider.LogTrace("Flag " + NameAndId + " to stop");

                    // Each registered object is locked and pulsed while _stateLock is still held.
                    foreach (var o in _objectsToPulseOnStop)
                    {
                        lock (o)
                        {
                            Monitor.PulseAll(o);
                        }
                    }
                }
                else
                if (State == MThreadState.Ready)
                {
                    // A task that was never started cannot be flagged; in Stopping or ReadyToJoin
                    // the call changes nothing.
                    throw new MException(this, NameAndId + " not started.");
                }
            }
        }

        public void StopAndJoin()
        {
            FlagToStop();

            // Relies on the numeric order of MThreadState values; a Ready task has already thrown
            // inside FlagToStop.
            if (State >= MThreadState.Running)
            {
                LogProvider.LogTrace("Joining " + NameAndId + " from task thread " + Thread.CurrentThread.ManagedThreadId + "...");

                _threadStarted.WaitOne();

                // Waits in 10-second slices, logging and pulsing the registered objects again each
                // time, in case the worker went back to waiting after the first pulse.
                while(!_task.Wait(10000))
                  {
                    LogProvider.LogWarning(NameAndId + " still not joined after " + _flagToStopSW.Elapsed);

                    foreach (var o in _objectsToPulseOnStop)
                    {
                        lock (o)
                        {
                            Monitor.PulseAll(o);
                        }
                    }
                }

                _task = null;

                // Back in Ready, Start may be called again on this instance.
                State = MThreadState.Ready;

                LogProvider.LogTrace("End " + NameAndId + " (joined in " + _flagToStopSW.Elapsed + ")");

                // _activeTasks is static, so the count spans all MTask instances; Go does the
                // matching increment.
                LogProvider.LogTrace(Interlocked.Decrement(ref _activeTasks) + " tasks active");
                }
                else
            {
                throw new MException(this, NameAndId + " cannot join a non running task");
            }
        }

        public void Start()
        {
            lock (_stateLock)
            {
                if (State == MThreadState.Ready)
                {
                    State = MThreadState.Running;

                    // Created under the lock but started only after SetPriority; Go then runs on a
                    // pool thread.
                    _task = new Task(Go);

                    SetPriority();

                    _task.Start();

                    LogProvider.LogTrace("Started " + NameAndId);
                }
                else
                {
                    throw new MException(this, "Cannot start " + NameAndId + " from state '" + State + "'");
                }
            }
        }
        
        private void SetPriority()
        {
        }

        private void Go()
        {
            LogProvider.LogTrace(Interlocked.Increment(ref _activeTasks) + " tasks active");

            // Records the id of the pool thread now running Go.
            NameAndId = "[" + Owner?.GetType().Name + ":" + _customName + ":" + Thread.CurrentThread.ManagedThreadId + "]";

            _threadStarted.Set();

            while(IsRunningState)
            {
                try
                {
                    _goMethod(this);

                    // A normal return ends the loop, because the check below sees Stopping.
                    State = MThreadState.Stopping;
                }
                catch (System.Exception ex)
                {
                    // An exception leaves State unchanged, so a Running task falls through to the
                    // restart logic.
                    LogProvider.LogExceptionWithMessage(NameAndId +" stopped by exception: ", ex);
                }

                // e.g. RestartDelaySec -1 stops after the first exception, 0 reruns the worker at
                // once, and 5 waits up to 5 s first.
                if (RestartDelaySec < 0 || State != MThreadState.Running)
                {
                    LogProvider.LogTrace(NameAndId + " task worker finished");
                    break;
                }
                if (RestartDelaySec > 0)
                {
                    LogProvider.LogInfo("Restarting " + NameAndId + " in " + RestartDelaySec + " s...");

                    // An interruptible sleep: FlagToStop or Wakeup ends it early, and the loop
                    // condition then sees Stopping.
                    WaitIfThreadInRunningState(RestartDelaySec * 1000);
                }
                LogProvider.LogInfo("Restarting " + NameAndId + "...");
            }

            // Still Running here only when an exception ended the loop while restarts were
            // disabled.
            if (State == MThreadState.Running)
            {
                LogProvider.LogError(NameAndId + " is now a zombie");
            }

            // The task does not return to Ready until StopAndJoin has joined it.
            State = MThreadState.ReadyToJoin;
        }

        public bool IsRunningState
        {
            get
            {
                return State == MThreadState.Running;
            }
        }

        /// <summary>Add an object to monitor to pulse it if over for threading flow rapidity</summary>
        public void AddObjectToPulseOnStop(object obj)
        {
            _objectsToPulseOnStop.Enqueue(obj);
        }

        public ThreadPriority Priority { get; set; }

        /// <summary>
        /// Cuts short any WaitIfThreadInRunningState call, such as a restart delay, without
        /// changing State.
        /// </summary>
        public void Wakeup()
        {
            lock(_stateLock)
            {
                Monitor.PulseAll(_stateLock);
            }
        }
    }
}
