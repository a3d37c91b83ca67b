/*
 * Holds and releases a Linux sleep inhibitor and sets RTC wake alarms, each through an external
 * process. Prevent and allow calls are only enqueued, and their core methods share
 * _inhibitProcess, which keeps the inhibitor child once it has survived its first second.
 * OnServerShutdown sets _shuttingDown and releases the inhibitor at once. ScheduleWake runs
 * rtcwake on the caller's thread and waits up to ten seconds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using MediaBrowser.Model.System;

namespace CyvaVio.Linux
{
    /// <summary>
    /// Sleep is held off by a "systemd-inhibit ... sleep infinity" child process, started and ended
    /// only on the main action queue. A shutdown stops any later prevent call from taking effect.
    /// </summary>
    public sealed class LinuxPowerManagement : IPowerManagement, IShutdownAwarePowerManagement
    {
        private readonly MediaBrowser.Model.Logging.ILogger _logger;
        private readonly ActionQueue _mainActionQueue;
        /// <summary>
        /// Set by OnServerShutdown and never cleared, so a prevent call that runs after shutdown
        /// starts nothing.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// The running systemd-inhibit child, or null when none is held; at most one is kept.
        /// </summary>
        private Process _inhibitProcess;

        public LinuxPowerManagement(MediaBrowser.Model.Logging.ILogger logger, ActionQueue mainActionQueue)
        {
            _mainActionQueue = mainActionQueue;
            _logger = logger;
        }

        public void PreventSystemStandby()
        {
            // Enqueued rather than run here, so the one-second start check never blocks the
            // caller.
            _mainActionQueue.Enqueue(PreventSystemStandbyCore);
        }

        public void AllowSystemStandby()
        {
            _mainActionQueue.Enqueue(AllowSystemStandbyCore);
        }

        /// <summary>
        /// Runs at once rather than queued, so the inhibitor is gone before shutdown completes.
        /// </summary>
        public void OnServerShutdown()
        {
            _shuttingDown = true;
            AllowSystemStandbyCore();
        }

        /// <summary>
        /// Times in the past or present are ignored. Failures are only logged, never thrown.
        /// </summary>
        public void ScheduleWake(DateTimeOffset wakeTimeUtc, string displayName)
        {
            if (wakeTimeUtc <= DateTimeOffset.UtcNow)
            {
                return;
            }

            try
            {
                var startInfo = new ProcessStartInfo("rtcwake") { UseShellExecute = false, RedirectStandardError = true };
                // "-m no" only sets the alarm and does not suspend the machine now.
                startInfo.ArgumentList.Add("-m");
                startInfo.ArgumentList.Add("no");
                startInfo.ArgumentList.Add("-t");
                // The absolute wake time in whole seconds since the Unix epoch, with fractions
                // dropped, formatted in the invariant culture.
                startInfo.ArgumentList.Add(wakeTimeUtc.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));

                using var process = Process.Start(startInfo);
                // Reading standard error starts before the wait, so a child that fills the error
                // pipe cannot stall during WaitForExit; the text is only awaited on a non-zero
                // exit.
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                    _logger.Warn("rtcwake did not finish in time; no system wake was scheduled.");
                }
                else if (process.ExitCode != 0)
                {
                    _logger.Warn("Could not schedule system wake with rtcwake: {0}", error.Result.Trim());
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("System wake scheduling is unavailable: {0}", ex.Message);
            }
        }

        private void PreventSystemStandbyCore()
        {
            // Makes a repeated prevent call a no-op while an inhibitor is held.
            if (_shuttingDown || _inhibitProcess != null)
            {
                return;
            }

            try
            {
                var startInfo = new ProcessStartInfo("systemd-inhibit") { UseShellExecute = false, RedirectStandardError = true };
                // "--mode=block" holds the sleep lock for as long as the wrapped "sleep infinity"
                // runs, so the lock lasts until this child is killed.
                foreach (var argument in new[] { "--what=sleep", "--who=CyvaVio", "--why=Server activity", "--mode=block", "sleep", "infinity" })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                var process = Process.Start(startInfo);
                // systemd-inhibit ends at once when logind refuses or can't be reached.
                if (process.WaitForExit(1000))
                {
                    _logger.Warn("Could not prevent system sleep with systemd-inhibit: {0}", process.StandardError.ReadToEnd().Trim());
                    process.Dispose();
                    return;
                }

                // A child still running after one second is taken to hold the lock and is kept for
                // AllowSystemStandbyCore to end.
                _inhibitProcess = process;
            }
            catch (Exception ex)
            {
                _logger.Warn("Preventing system sleep is unavailable: {0}", ex.Message);
            }
        }

        private void AllowSystemStandbyCore()
        {
            var process = _inhibitProcess;
            if (process == null)
            {
                return;
            }

            // The field is cleared before the kill, so even a failed kill leaves no stale
            // reference and a later prevent call can start a fresh inhibitor.
            _inhibitProcess = null;
            try
            {
                // Kill(true) ends the whole process tree, including the "sleep infinity" child.
                process.Kill(true);
            }
            catch (Exception ex)
            {
                _logger.Warn("Error ending systemd-inhibit: {0}", ex.Message);
            }

            process.Dispose();
        }
    }
}
