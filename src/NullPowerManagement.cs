using System;
using MediaBrowser.Model.System;

namespace CyvaVio
{
    /// <summary>
    /// Class NullPowerManagement.
    /// </summary>
    public sealed class NullPowerManagement : IPowerManagement
    {
        /// <inheritdoc />
        public void PreventSystemStandby()
        {
        }

        /// <inheritdoc />
        public void AllowSystemStandby()
        {
        }

        /// <inheritdoc />
        public void ScheduleWake(DateTimeOffset wakeTimeUtc, string displayName)
        {
        }
    }
}
