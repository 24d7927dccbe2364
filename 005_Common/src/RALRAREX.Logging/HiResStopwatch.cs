using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RALRAREX.Logging
{
    /// <summary>A class similar to System.Diagnostics.StopWatch but with higher resolution</summary>
    public class HiResStopwatch
    {
        private long startTime;
        private long stopTime;
        private bool running;
        private static long? freq;
        private static object freqLock = new object();

        /// <summary>
        /// Windows only, because both counters are read through Kernel32.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        public HiResStopwatch()
        {
            // With both readings at 0, an instance that was never started reports zero elapsed
            // time.
            startTime = 0;
            stopTime = 0;

            // The frequency is queried once per process under the lock and shared by all
            // instances. The constructor throws when it cannot be read, so freq always has a value
            // once any instance exists.
            lock (freqLock)
            {
                if (!freq.HasValue)
                {
                    long tmpFreq;
                    if (QueryPerformanceFrequency(out tmpFreq) == false)
                    {
                        // high-performance counter not supported

                        throw new Win32Exception();
                    }

                    freq = tmpFreq;
                }
            }
        }

        /// <summary>
        /// Start the stop watch
        /// </summary>
        public void Start()
        {
            // stopTime is left unchanged here. While running, the elapsed getters re-read the
            // counter instead.
            QueryPerformanceCounter(out startTime);
            running = true;
        }

        /// <summary>
        /// Stop the stopwatch
        /// </summary>
        public void Stop()
        {
            QueryPerformanceCounter(out stopTime);
            running = false;
        }

        /// <summary>
        /// Stop then restart the stopwatch
        /// </summary>
        public void Restart()
        {
            QueryPerformanceCounter(out startTime);
            stopTime = startTime;
            running = true;
        }

        /// <summary>
        /// Get the elapsed time in milliseconds
        /// </summary>
        public double ElapsedMilliseconds
        {
            get
            {
                if(running)
                {
                    QueryPerformanceCounter(out stopTime);
                }

                // Counts divided by counts per second give seconds: 25,000 counts at 10,000,000
                // per second is 2.5 ms.
                return (stopTime - startTime) * 1000.0 / freq.Value;
            }
        }

        /// <summary>
        /// Get the elapsed time
        /// </summary>
        public TimeSpan Elapsed
        {
            get
            {
                if (running)
                {
                    QueryPerformanceCounter(out stopTime);
                }

                // TimeSpan ticks are 100 ns, hence 1e7 per second. The same 25,000 counts at 10
                // MHz give 25,000 ticks.
                return new TimeSpan((long)Math.Round((stopTime - startTime) * 1e7 / freq.Value));
            }
        }

        /// <summary>
        /// Reset the stopwatch to time 0. This stops the stopwatch.
        /// </summary>
        public void Reset()
        {
            // Both ends take the same reading, so the elapsed time is exactly zero.
            QueryPerformanceCounter(out stopTime);
            startTime = stopTime;
            running = false;
        }

        /// <summary>
        /// Is the stopwatch running
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return running;
            }
        }
    }
}
