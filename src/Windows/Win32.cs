/*
 * Finds the parent of the current process on Windows. It asks NtQueryInformationProcess for the
 * basic process information, then looks up the parent id with Process.GetProcessById.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyvaVio.Windows
{
    public static class Win32
    {
        /// <summary>
        /// Mirrors PROCESS_BASIC_INFORMATION; its pointer-sized IntPtr fields keep the size and
        /// offsets right in both 32-bit and 64-bit processes, and its size is passed as the buffer
        /// length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// The process that started this one, or null when it can't be found (it may have exited).
        /// </summary>
        public static Process GetParentProcess()
        {
            try
            {
                var info = new ProcessBasicInformation();
                using var current = Process.GetCurrentProcess();
                // 0 is ProcessBasicInformation; a non-zero NTSTATUS is a failure.
                if (NtQueryInformationProcess(current.Handle, 0, ref info, Marshal.SizeOf(info), out _) != 0)
                {
                    return null;
                }

                // The parent id is narrowed to an int; GetProcessById throws ArgumentException
                // when no process has that id, and the catch turns this into null.
                return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
