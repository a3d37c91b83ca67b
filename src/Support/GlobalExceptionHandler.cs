/*
 * Hooks the AppDomain unhandled-exception event on construction and unhooks it on Dispose. When
 * the event fires, the exception is logged through UnhandledExceptionWriter, the tray app is
 * disposed if one exists, and the process ends unless a debugger is attached.
 */
using CyvaVio.Implementations.Logging;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Model.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace CyvaVio.Support
{
    internal sealed class GlobalExceptionHandler : IDisposable
    {
        private readonly IApplicationPaths appPaths;
        private readonly MediaBrowser.Model.Logging.ILogger logger;
        private readonly ILogManager logManager;

        public GlobalExceptionHandler(IApplicationPaths appPaths, ILogManager logManager)
        {
            this.appPaths = appPaths;
            logger = logManager.GetLogger("GlobalExceptionHandler");
            this.logManager = logManager;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = (Exception)e.ExceptionObject;

            new UnhandledExceptionWriter(appPaths, logger, logManager).Log(exception);

            if (TrayApp.Current != null)
            {
                try
                {
                    // Errors while disposing the tray app are swallowed so they cannot stop the
                    // exit below.
                    TrayApp.Current.Dispose();
                }
                catch
                {
                }
            }

            if (!Debugger.IsAttached)
            {
                // The exit code is the exception's HRESULT. With a debugger attached the handler
                // returns without exiting.
                Environment.Exit(System.Runtime.InteropServices.Marshal.GetHRForException(exception));
            }
        }
    }
}
