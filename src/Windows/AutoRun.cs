using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace CyvaVio.Windows
{
    public static class AutoRun
    {
        /// <summary>
        /// When autorun is true, this writes CyvaVio.lnk in the user's Startup folder, pointing to
        /// appPath with its folder as the working directory. When false, it deletes that file, and
        /// File.Delete does not throw if the file is absent.
        /// </summary>
        public static void ConfigureAutoRun(bool autorun, string appPath, string workingDirectory)
        {
            var target = Environment.GetFolderPath(Environment.SpecialFolder.Startup);

            if (autorun)
            {
                var link = Path.Combine(target, "CyvaVio.lnk");

                var shortcut = (IShellLinkW)new ShellLink();
                shortcut.SetDescription("CyvaVio");
                shortcut.SetPath(appPath);
                shortcut.SetWorkingDirectory(Path.GetDirectoryName(appPath));
                ((IPersistFile)shortcut).Save(link, true);
            }
            else
            {
                var lnk = Path.Combine(target, "CyvaVio.lnk");
                File.Delete(lnk);
            }
        }

        public static bool IsSupported()
        {
            return true;
        }
    }
}
