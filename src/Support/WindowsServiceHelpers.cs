/*
 * Reports whether the process was started by the Windows service control manager. It checks that
 * the parent process runs in session 0 and is named services.
 */
using System;
using System.Diagnostics;
using CyvaVio.Windows;
using Microsoft.Extensions.Logging;

namespace CyvaVio.Support
{
    public static class WindowsServiceHelpers
    {
        public static bool IsWindowsService()
        {
            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return false;
            }

            Process parentProcess = Win32.GetParentProcess();
            if (parentProcess is null)
            {
                return false;
            }

            try
            {
                // Reading process properties can throw, for example when the parent has exited,
                // and that counts as not a service.
                return parentProcess.SessionId == 0 && string.Equals("services", parentProcess.ProcessName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
