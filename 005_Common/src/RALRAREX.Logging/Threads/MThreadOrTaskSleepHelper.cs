namespace RALRAREX.Logging.Threads
{
    /// <summary>This class tries to keep synchronization on sub thread iterations by adjusting errors</summary>
    public class MThreadOrTaskSleepHelper
    {
        /// <summary>Get the error in milliseconds computed by last measurment</summary>
        public double WaitErrorMS { get; private set; }

        /// <summary>Last value to wait computed at last call to Wait() method</summary>
        public double LastToWaitMS { get; private set; }

        /// <summary>Lower limit of time to wait in ms</summary>
        public double MinWaitMS { get; set; }

        /// <summary>
        /// Not started until RestartTimer is called. Until then both readings are 0 and the elapsed
        /// time is zero.
        /// </summary>
        private HiResStopwatch _intervalSw = new HiResStopwatch();
        
        private IThreadOrTask _runtime_Thread;
        private double _transactionInterval;
        private double waitErrorMS_Integral;
        private double waitErrorMSFilter = 0.99;

        /// <summary>Elapsed time since last call to RestartTimer()</summary>
        public double ElapsedMilliseconds { get { return _intervalSw.Elapsed.TotalMilliseconds; } }

        /// <summary>Used to known if the internal Timer is running or not</summary>
        public bool IsTimerRunning { get { return _intervalSw.IsRunning; } }

        /// <summary>Elapsed time since last call to RestartTimer()</summary>
        public long ElapsedTicks { get { return _intervalSw.Elapsed.Ticks; } }

        public MThreadOrTaskSleepHelper(IThreadOrTask runtime_Thread, int transactionInterval)
        {
            _runtime_Thread = runtime_Thread;

            _transactionInterval = transactionInterval;
        }

        /// <summary>
        /// Waits for what remains of the interval since RestartTimer, less the filtered overshoot
        /// and its accumulated sum, but never less than MinWaitMS. With a 100 ms interval, 30 ms
        /// elapsed and no error, it waits 70 ms. Waits of 3 ms or less are skipped, and a stop
        /// request ends the wait early.
        /// </summary>
        public void Wait()
        {
            LastToWaitMS = _transactionInterval - _intervalSw.Elapsed.TotalMilliseconds - WaitErrorMS - waitErrorMS_Integral;

            if (LastToWaitMS < MinWaitMS)
            {
                LastToWaitMS = MinWaitMS;
            }

            if (LastToWaitMS > 3)
            {
                _runtime_Thread.WaitIfThreadInRunningState((int)LastToWaitMS);
            }

            // Low-pass filter giving each sample 1% weight: a 2 ms overshoot moves WaitErrorMS
            // from 0 to 0.02.
            WaitErrorMS = (WaitErrorMS * waitErrorMSFilter + (_intervalSw.Elapsed.TotalMilliseconds - _transactionInterval) * (1 - waitErrorMSFilter));

            waitErrorMS_Integral += WaitErrorMS * 0.01;

            // The sum is clamped to 0..interval, so it only ever shortens waits, and by at most
            // one interval.
            if (waitErrorMS_Integral > _transactionInterval)
            {
                waitErrorMS_Integral = _transactionInterval;
            }
            else
            if (waitErrorMS_Integral < 0)
            {
                waitErrorMS_Integral = 0;
            }
        }

        /// <summary>
        /// Call this at the start of each iteration. Otherwise the elapsed time keeps growing and
        /// every wait drops to MinWaitMS.
        /// </summary>
        public void RestartTimer()
        {
            _intervalSw.Restart();
        }
    }
}
