/*
 * Calls ErrorModeHelper.SetErrorMode only when the environment reports Windows; on any other
 * operating system it does nothing.
 */
using CyvaVio.Windows;
using MediaBrowser.Model.System;
using System;
using Microsoft.Extensions.Logging;

namespace CyvaVio.Support
{
    internal static class PlatformErrorModeHelper
    {
        public static void CheckSetErrorMode(IEnvironmentInfo environmentInfo)
        {
            if (environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Windows)
            {
                ErrorModeHelper.SetErrorMode();
            }
        }
    }
}
