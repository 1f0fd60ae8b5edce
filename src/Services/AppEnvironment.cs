using System;
using System.IO;
using System.Security.Principal;

namespace PrinterToolbox.Services
{
    internal static class AppEnvironment
    {
        public static bool IsElevated
        {
            get
            {
                try
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        public static string MachineName => Environment.MachineName;

        public static string OsDescription => Environment.OSVersion.VersionString;

        /// <summary>The folder Logger writes to.</summary>
        public static string DataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinterToolbox");

        public static string DownloadDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "PrinterToolbox");

        /// <summary>
        /// The download folder when it can be created and written, else one under DataDirectory.
        /// </summary>
        public static string GetWritableDownloadDirectory()
        {
            foreach (string directory in new[] { DownloadDirectory, Path.Combine(DataDirectory, "Downloads") })
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    string probe = Path.Combine(directory, ".write-test");
                    File.WriteAllText(probe, string.Empty);
                    File.Delete(probe);
                    return directory;
                }
                catch
                {
                }
            }

            return Path.GetTempPath();
        }
    }
}
