/*
 * Polls a condition every 40 ms until it holds or the timeout passes, then returns the condition's
 * final value.
 */
using System;
using System.Threading;

namespace s4bCore
{
    public static class StateWait
    {
        private const int TimeoutMs = 8000;
        private const int SleepStepMs = 40;

        public static bool WaitForStateChange(Func<bool> expectedStateFunction, int timeoutMs = TimeoutMs)
        {
            int elapsed = 0;
            // Only sleep time is counted, so with timeoutMs 100 the loop sleeps at 0, 40 and 80 ms
            // and stops at 120.
            while (!expectedStateFunction.Invoke() && elapsed < timeoutMs)
            {
                Thread.Sleep(SleepStepMs);
                elapsed += SleepStepMs;
            }

            Console.WriteLine("State verification wait:    " + elapsed + "ms");
            
            return expectedStateFunction.Invoke();
        }
    }
}
