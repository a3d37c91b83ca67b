/*
 * IPowerManagement for Windows. Its constructor takes a logger, a file system, a restart
 * command-line supplier, an action queue and a flag, and none of its three methods changes any
 * state.
 */
using System;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.System;

namespace CyvaVio.Windows
{
    public class WindowsPowerManagement : IPowerManagement
    {
        public WindowsPowerManagement(MediaBrowser.Model.Logging.ILogger logger, IFileSystem fileSystem, Func<(string Command, string Arguments)> getRestartCommandLine, ActionQueue actionQueue, bool preventSystemAwake)
        {
        }

        public void PreventSystemStandby()
        {

        }

        public void AllowSystemStandby()
        {

        }

        public void ScheduleWake(DateTimeOffset wakeTimeUtc, string displayName)
        {

        }
    }
}
