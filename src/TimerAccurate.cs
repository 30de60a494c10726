/*
 * Supplies a millisecond tick count and a stopwatch built on it. Start and Stop record ticks under
 * a per-instance lock. Elapsed subtracts them, using the current tick while the stopwatch is
 * running. GetTickCount picks its source by operating system, and a static lock serializes it
 * across all callers.
 */
using System;

namespace Subspace.Net2
{
    [CLSCompliant(false)]
    public class TimerAccurate
    {
        /// <summary>
        /// Period passed to the WinMM begin and end calls around each Windows tick read.
        /// </summary>
        private const uint TIMER_RESOLUTION = 2;
        
        private uint startTime;
        private uint endTime;
        private bool running;

        private object lock_running = new object();

        public TimerAccurate()
        {

        }

        public void Start()
        {
            lock (lock_running)
            {
                startTime = GetTickCount();
                endTime = 0;
                running = true;
            }
        }

        public int Elapsed
        {
            get
            {
                UInt32 elapsed = 0;

                lock(lock_running)
                {
                    if (running)
                    {
                        // Unsigned subtraction keeps the difference right across a tick wrap: a
                        // start of 0xFFFFFFF0 and a current tick of 0x10 give 32.
                        elapsed = GetTickCount() - startTime;
                    }
                    else
                    {
                        // Before any Start both fields are zero, so the result is 0; after Stop
                        // the value stays frozen.
                        elapsed = endTime - startTime;
                    }
                }
                
                return (int)elapsed;
            }
        }

        public void Stop()
        {
            lock( lock_running)
            {
                endTime = GetTickCount();
                running = false;
            }
        }        

        private static object lock_gettickcount = new object();

        public static uint GetTickCount()
        {
            uint rc;
            lock (lock_gettickcount)
            {
                switch (System.Environment.OSVersion.Platform)
                {
                    case PlatformID.Unix:
                    case PlatformID.MacOSX:
                    case (PlatformID)128: /* Unix on older Mono */
                        {
                            // Environment.TickCount is a signed millisecond count; the cast
                            // reinterprets its bits, so negative values after a wrap become large
                            // unsigned ones and subtraction still works.
                            rc = (uint)System.Environment.TickCount;
                            break;
                        }
                    default:
                        {
                            // This is both necessary and fastest way to get a high
                            // quality monotonically increasing tickcount on Windows

                            // the low-level equivalent is QueryPerformanceCounter
                            // and QueryPerformanceFrequency,
                            // but that gets messy because of different CPU's & BIOS'es
                            // and desktop OSes have issues with processor-manufacturer
                            // power-saving features that mangle these counters.

                            NativeMethods.WinMM_BeginPeriod(TIMER_RESOLUTION);
                            rc = NativeMethods.WinMM_GetTime();
                            NativeMethods.WinMM_EndPeriod(TIMER_RESOLUTION);

                            break;
                        }
                }
            }
            return rc;
        }
    }
}
