/*
 * Creates and releases one IOKit power assertion through P/Invoke into the IOKit framework.
 * PreventSleep stores the new assertion's id in a static field. AllowSleep releases that id and
 * resets it to 0, so the two calls are meant to alternate.
 */
using System;
using System.Runtime.InteropServices;

namespace CyvaVio.MacOS
{
    /// <summary>
    /// Holds an IOKit power assertion that keeps the Mac from idle sleep.
    /// </summary>
    internal static class Standby
    {
        private const string IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";
        private const uint kIOPMAssertionLevelOn = 255;

        private static uint _assertionId;

        [DllImport(IOKitLibrary)]
        private static extern int IOPMAssertionCreateWithName(IntPtr assertionType, uint assertionLevel, IntPtr assertionName, out uint assertionId);

        [DllImport(IOKitLibrary)]
        private static extern int IOPMAssertionRelease(uint assertionId);

        /// <summary>
        /// Returns the IOReturn code; 0 on success.
        /// </summary>
        public static int PreventSleep()
        {
            // Both CFStrings are released in the finally block, whether or not the assertion call
            // succeeds.
            IntPtr type = NativeMethods.CreateCFString("PreventUserIdleSystemSleep");
            IntPtr name = NativeMethods.CreateCFString("CyvaVio server activity");
            try
            {
                return IOPMAssertionCreateWithName(type, kIOPMAssertionLevelOn, name, out _assertionId);
            }
            finally
            {
                NativeMethods.CFRelease(type);
                NativeMethods.CFRelease(name);
            }
        }

        public static void AllowSleep()
        {
            IOPMAssertionRelease(_assertionId);
            _assertionId = 0;
        }
    }
}
