/*
 * These tests check Ping's player count from a pong, the static Logger's level filter, its close
 * behaviour and what happens when logs open or close during a write, fixed outputs of the LCGs and
 * the Mersenne Twister, and TimerAccurate's start and stop.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Subspace.Net2;
using Subspace.Net2.Logging;
using Subspace.Net2.Random;
using Xunit;

namespace Subspace.Net.UnitTest
{
    public class SupportTest
    {
        [Fact]
        public void PongGivesPlayersOnlyAtEightBytes()
        {
            Message pong = new Message();
            pong.PushInt32(37);
            pong.PushUInt32(TimerAccurate.GetTickCount());
            // An 8-byte pong, a 4-byte count followed by a tick, must give back 37. The test
            // expects 0 from what CreatePing builds.
            Assert.Equal(37, Ping.PlayersFromPong(pong));
            Assert.Equal(0, Ping.PlayersFromPong(Ping.CreatePing()));
        }

        [Fact]
        public void LoggerFiltersAndStopsAtClose()
        {
            StringWriter writer = new StringWriter();
            // The filter "EW" lets E and W through, so the D line below must be dropped.
            Logger.OpenLog("test", writer, "EW");
            // LoggingEnabled is still off here, so this line must not be written.
            Logger.Log('E', "SupportTest", "while off");
            Logger.LoggingEnabled = true;
            try
            {
                Logger.Log('E', "SupportTest", "error {0}", 1);
                Logger.Log('D', "SupportTest", "debug");
                // Closing writes "Log Closed", and any line logged after that must not reach the
                // writer.
                Logger.CloseLog("test");
                Logger.Log('W', "SupportTest", "after close");
            }
            finally
            {
                // Logger is static, so LoggingEnabled is turned off again in finally to keep it
                // from leaking into other tests.
                Logger.LoggingEnabled = false;
            }

            string text = writer.ToString();
            Assert.Contains("(SupportTest): error 1", text);
            Assert.Contains("Log Closed", text);
            Assert.DoesNotContain("while off", text);
            Assert.DoesNotContain("debug", text);
            Assert.DoesNotContain("after close", text);
        }

        /// <summary>A writer whose Flush holds the logging thread until the test lets it go.</summary>
        private class HeldWriter : StringWriter
        {
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim(), Released = new ManualResetEventSlim();

            /// <summary>
            /// Flush signals Entered, then blocks until Released is set, which keeps the logging
            /// thread inside a write.
            /// </summary>
            public override void Flush()
            {
                Entered.Set();
                Released.Wait();
            }
        }

        [Fact]
        public void LoggerOpenAndCloseDuringAWriteLeaveItWhole()
        {
            HeldWriter held = new HeldWriter();
            Logger.OpenLog("held", held, null);
            Logger.LoggingEnabled = true;
            try
            {
                foreach (Action change in new Action[] { () => Logger.OpenLog("other", new StringWriter(), null), () => Logger.CloseLog("other") })
                {
                    held.Entered.Reset();
                    held.Released.Reset();
                    // LongRunning gives each task its own thread, so a Flush blocked on Released
                    // does not hold a pool thread.
                    Task log = Task.Factory.StartNew(() => Logger.Log('E', "SupportTest", "held"), TaskCreationOptions.LongRunning);
                    held.Entered.Wait();
                    Task other = Task.Factory.StartNew(change, TaskCreationOptions.LongRunning);
                    // This waits at most 300 ms and asserts nothing. The test fails only by
                    // hanging or by an exception surfacing from the later Waits.
                    other.Wait(300);
                    held.Released.Set();
                    log.Wait();
                    other.Wait();
                }
            }
            finally
            {
                Logger.LoggingEnabled = false;
                // Released is set again in case a failure left the logging thread blocked, so
                // CloseLog can go ahead.
                held.Released.Set();
                Logger.CloseLog("held");
            }
        }

        [Fact]
        public void GeneratorsFollowTheirFormulas()
        {
            SubspaceLightLCG light = new SubspaceLightLCG(1);
            Assert.Equal(2680, light.getNext());
            Assert.Equal(2301, light.getNext());

            SubspaceHeavyLCG heavy = new SubspaceHeavyLCG(1);
            Assert.Equal(16930, heavy.getNextE());
            Assert.Equal(50857, heavy.getNextE());
            Assert.Equal(35436, heavy.getNextE());
            Assert.Equal(62822, new SubspaceHeavyLCG(127773).getNextE());

            MersenneTwister mt = new MersenneTwister(5489);
            // MT19937 seeded with 5489 gives 3499211612 as its first output, and Next shifts it
            // right by one, which gives 1749605806.
            Assert.Equal(1749605806, mt.Next());
        }

        [Fact]
        public void TimerGrowsWhileRunningAndHoldsAfterStop()
        {
            TimerAccurate timer = new TimerAccurate();
            timer.Start();
            Thread.Sleep(30);
            // After sleeping 30 ms, the test requires only 20 ms, leaving slack for timer
            // resolution.
            Assert.True(timer.Elapsed >= 20);
            timer.Stop();
            int stopped = timer.Elapsed;
            Thread.Sleep(30);
            // After Stop, Elapsed must stay fixed even though time goes on.
            Assert.Equal(stopped, timer.Elapsed);
        }
    }
}
