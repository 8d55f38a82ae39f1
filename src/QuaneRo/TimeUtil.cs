/*
 * Exposes the kernel32 64-bit millisecond tick count since system start.
 */
using System.Runtime.InteropServices;

namespace QuaneRo
{
    class TimeUtil
    {
        [DllImport("kernel32.dll")]
        public static extern long GetTickCount64();
    }
}
