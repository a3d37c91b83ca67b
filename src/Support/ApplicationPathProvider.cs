using System;
using System.IO;
using CyvaVio.Implementations;
using MediaBrowser.Model.System;

namespace CyvaVio.Support
{
    internal static class ApplicationPathProvider
    {
        /// <summary>
        /// The program data folder is the -programdata value when given, else "cyvavio" in the
        /// user's application data folder. The system path is the folder of the program file.
        /// </summary>
        public static ServerApplicationPaths CreateApplicationPaths(string appFilePath, string programDataPath, IEnvironmentInfo environmentInfo)
        {
            if (string.IsNullOrEmpty(programDataPath))
            {
                programDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cyvavio");
            }

            return new ServerApplicationPaths(programDataPath, Path.GetDirectoryName(appFilePath));
        }
    }
}
