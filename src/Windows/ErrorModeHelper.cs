using System.Runtime.InteropServices;

namespace CyvaVio.Windows
{
    public static class ErrorModeHelper
    {
        private const uint SEM_FAILCRITICALERRORS = 0x0001;
        private const uint SEM_NOGPFAULTERRORBOX = 0x0002;

        [DllImport("kernel32.dll")]
        private static extern uint SetErrorMode(uint uMode);

        /// <summary>
        /// Keeps Windows from showing critical-error and fault dialogs for this process.
        /// </summary>
        public static void SetErrorMode()
        {
            SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX);
        }
    }
}
