using MediaBrowser.Model.System;

namespace CyvaVio.Windows
{
    /// <summary>
    /// Implements IPowerManagement with no effect on system sleep state.
    /// </summary>
    public class PowerManagement : IPowerManagement
    {
        /// <summary>
        /// Intentionally empty; the computer may still sleep.
        /// </summary>
        public void PreventSystemStandby()
        {

        }

        public void AllowSystemStandby()
        {

        }
    }
}
