/*
 * Gets the current process's parent by calling NtQueryInformationProcess from ntdll with the
 * basic-information class, then opening the process whose id the result names.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;       // For DllImport

namespace QuaneRo
{
    /// <summary>
    /// Finds the process that started this one, from the basic information Windows keeps for it.
    /// </summary>
    class ParentProcessUtilities
    {
        /// <summary>
        /// Information class 0 makes the call fill the PROCESS_BASIC_INFORMATION layout below.
        /// </summary>
        private const int ProcessBasicInformation = 0;

        /// <summary>
        /// Six pointer-sized fields in sequence, so Marshal.SizeOf gives 24 bytes in a 32-bit
        /// process and 48 in a 64-bit one; that size is the length passed to the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
                                                            ref PROCESS_BASIC_INFORMATION processInformation,
                                                            int processInformationLength, out int returnLength);

        /// <summary>
        /// Throws if the query fails or the parent has already exited.
        /// </summary>
        public static Process GetParentProcess()
        {
            PROCESS_BASIC_INFORMATION info = new PROCESS_BASIC_INFORMATION();
            int returnLength;
            int status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, ProcessBasicInformation,
                                                   ref info, Marshal.SizeOf(info), out returnLength);
            // Any nonzero NTSTATUS is treated as failure and reported in hex.
            if (status != 0)
            {
                throw new InvalidOperationException("NtQueryInformationProcess failed, status " + status.ToString("X"));
            }

            // InheritedFromUniqueProcessId holds the parent's id; the field is pointer-sized, so
            // ToInt32 narrows it to the int that GetProcessById takes.
            return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
        }
    }
}
