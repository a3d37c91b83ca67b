/*
 * Holds off or allows system standby, and schedules a wake at a UTC time.
 */
using System;

namespace MediaBrowser.Model.System
{
    public interface IPowerManagement
    {
        void PreventSystemStandby();

        void AllowSystemStandby();

        void ScheduleWake(DateTimeOffset wakeTimeUtc, string displayName);
    }
}
