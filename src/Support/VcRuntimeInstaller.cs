/*
 * Ensures the Visual C++ runtime is present on Windows when the server is not running as a
 * service. The registry is read in the native and WOW6432Node locations for the process
 * architecture. If the highest installed build is below the threshold, the redistributable is
 * downloaded, run silently and its files deleted. Startup blocks on the whole sequence through
 * Wait.
 */
using CyvaVio.Implementations;
using MediaBrowser.Common.Net;
using MediaBrowser.Model.System;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using CyvaVio.Implementations.Logging;
using MediaBrowser.Model.Logging;

namespace CyvaVio.Support
{
    internal static class VcRuntimeInstaller
    {
        public static void CheckVcRuntimeInstallation(IEnvironmentInfo environmentInfo, CoreAppHost appHost, MediaBrowser.Model.Logging.ILogger logger)
        {
            if (environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Windows
                && !appHost.StartupOptions.ContainsOption("-service"))
            {
                InstallVcredist2017IfNeeded(appHost.HttpClient, logger).Wait();
            }
        }

        private static async Task InstallVcredist2017IfNeeded(IHttpClient httpClient, MediaBrowser.Model.Logging.ILogger logger)
        {
            var architecture = Environment.Is64BitProcess ? "x64" : "x86";
            var vcUrl = $"https://aka.ms/vs/17/release/vc_redist.{architecture}.exe";

            try
            {
                var vsVersion = 0;

                // The empty prefix reads the native key and the second pass reads the WOW6432Node
                // copy. Both use the same architecture suffix.
                foreach (string keyName in new string[] { string.Empty, @"WOW6432Node\" })
                {
                    string subkeyName = string.Format(CultureInfo.InvariantCulture, @"SOFTWARE\{0}Microsoft\VisualStudio\14.0\VC\Runtimes\{1}", keyName, architecture);

                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                    using RegistryKey subKey = baseKey.OpenSubKey(subkeyName);
                    if (subKey is not null)
                    {
                        var valueNames = subKey.GetValueNames().ToList();

                        if (valueNames.Contains("Installed") && valueNames.Contains("Bld"))
                        {
                            // The casts require both values to be DWORDs. Any other type throws
                            // and lands in the catch below, which skips installing.
                            if ((int)subKey.GetValue("Installed") != 0)
                            {
                                var build = (int)subKey.GetValue("Bld");
                                logger.Info("Installed C++ Build Number: {0}", build);
                                // The highest build wins: builds 26020 and 27000 in the two keys
                                // give 27000, which passes the check below.
                                vsVersion = Math.Max(vsVersion, build);
                            }
                        }
                    }
                }

                // When neither key holds Installed and Bld, vsVersion stays 0 and the install
                // runs.
                if (vsVersion >= 26706)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException("Error getting version of the currently installled 'VC 14.x runtime.", ex);
                // A failed registry read is logged and no install is attempted.
                return;
            }

            try
            {
                await InstallVcredist(httpClient, vcUrl, logger).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.ErrorException("Error installing Visual Studio C++ runtime", ex);
            }
        }

        private static async Task InstallVcredist(IHttpClient httpClient, string url, MediaBrowser.Model.Logging.ILogger logger)
        {
            var tmp = await httpClient.GetTempFile(new HttpRequestOptions
            {
                Url = url,
                Progress = new Progress<double>()

            }).ConfigureAwait(false);

            // The download is copied to a name ending in .exe so it can be started as a program.
            // Both the download and the copy are deleted after the installer exits.
            var exe = Path.ChangeExtension(tmp, ".exe");
            File.Copy(tmp, exe);

            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "/install /quiet /norestart",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ErrorDialog = false
            };

            logger.Info("Running {0}", startInfo.FileName);

            // The installer runs without UI and without restarting Windows. Startup waits for it
            // to exit.
            using var process = Process.Start(startInfo);

            try
            {
                // The process is null when none was started. Errors while waiting are logged and
                // the cleanup still runs.
                process?.WaitForExit();
            }
            catch (Exception ex)
            {
                logger.ErrorException("InstallVcredist", ex);
            }

            File.Delete(tmp);
            File.Delete(exe);
        }
    }
}
