/*
 * Controls macOS sleep and scheduled wake for the server. Standby requests are queued on the main
 * action queue and run there in order. _standbyPrevented tracks whether a prevent is currently
 * held, so repeated calls do nothing. On shutdown the release runs directly and _shuttingDown
 * blocks any later prevent. Wake times are handed to the pmset command-line tool.
 */
using MediaBrowser.Model.System;
using System;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace CyvaVio.MacOS
{
    public sealed class MacOSPowerManagement : IPowerManagement, IShutdownAwarePowerManagement
    {
        private readonly MediaBrowser.Model.Logging.ILogger _logger;
        private readonly ActionQueue _mainActionQueue;
        /// <summary>
        /// Set once by OnServerShutdown and never cleared, so any prevent still queued after
        /// shutdown is ignored.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// True only after Standby.PreventSleep returned 0. A nonzero result leaves it false, so
        /// AllowSleep is not called for a prevent that did not take.
        /// </summary>
        private bool _standbyPrevented;

        public MacOSPowerManagement(MediaBrowser.Model.Logging.ILogger logger, ActionQueue mainActionQueue)
        {
            _mainActionQueue = mainActionQueue;
            _logger = logger;
        }

        public void PreventSystemStandby()
        {
            _mainActionQueue.Enqueue(PreventSystemStandbyCore);
        }

        public void AllowSystemStandby()
        {
            _mainActionQueue.Enqueue(AllowSystemStandbyCore);
        }

        public void OnServerShutdown()
        {
            _shuttingDown = true;
            // Runs on the calling thread instead of the queue, so standby is released without
            // waiting behind queued actions.
            AllowSystemStandbyCore();
        }

        public void ScheduleWake(DateTimeOffset wakeTimeUtc, string displayName)
        {
            // Times at or before now are skipped without running pmset.
            if (wakeTimeUtc <= DateTimeOffset.UtcNow)
            {
                return;
            }

            try
            {
                var startInfo = new ProcessStartInfo("/usr/bin/pmset")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add("schedule");
                startInfo.ArgumentList.Add("wakeorpoweron");
                // pmset takes local time as month/day/two-digit year with a 24-hour clock. The UTC
                // value is therefore converted to local time and formatted with the invariant
                // culture.
                startInfo.ArgumentList.Add(wakeTimeUtc.LocalDateTime.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture));

                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    startInfo.ArgumentList.Add(displayName);
                }

                using var process = Process.Start(startInfo);
                // A process that fails to start, runs past 10 seconds or exits nonzero is logged
                // as a warning. If it is still running, it is killed, with a further 5-second
                // wait.
                if (process == null || !process.WaitForExit(10000) || process.ExitCode != 0)
                {
                    _logger.Warn("Could not schedule macOS system wake with pmset. The command may require administrator privileges or the hardware may not support scheduled wake.");

                    try
                    {
                        if (process != null && !process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("macOS system wake scheduling is unavailable: {0}", ex.Message);
            }
        }

        private void PreventSystemStandbyCore()
        {
            if (_shuttingDown || _standbyPrevented)
            {
                return;
            }

            int result = Standby.PreventSleep();
            _standbyPrevented = result == 0;
        }

        private void AllowSystemStandbyCore()
        {
            if (!_standbyPrevented)
            {
                return;
            }

            Standby.AllowSleep();
            _standbyPrevented = false;
        }
    }
}
