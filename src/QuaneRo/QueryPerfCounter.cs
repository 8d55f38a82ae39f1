/*
 * Thin wrappers over kernel32 timing calls. ReadCounterRaw returns the raw high-resolution
 * performance counter, and GetTickCountRaw returns the 32-bit millisecond tick count, both
 * unscaled.
 */
using System;
using System.Runtime.InteropServices;       // For DllImport

namespace QuaneRo
{
    class QueryPerfCounter
    {
        [DllImport("KERNEL32")]
        private static extern bool QueryPerformanceCounter(out Int64 lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();

        /// <summary>
        /// The result is in counter ticks, not time; dividing it by the value from
        /// QueryPerformanceFrequency gives seconds.
        /// </summary>
        public static Int64 ReadCounterRaw()
        {
            Int64 lPerfCount;
            QueryPerformanceCounter(out lPerfCount);

            return lPerfCount;
        }

        public static uint GetTickCountRaw()
        {
            return GetTickCount();
        }
    }
}
