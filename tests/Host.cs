using System;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterToolbox.Tests
{
    /// <summary>
    /// The stand-in machine's folder (PTB_HOST, the tests' working directory) and its template.
    /// </summary>
    internal static class Host
    {
        /// <summary>xunit.console runs from the test assembly's folder; the program runs in this one.</summary>
        static Host()
        {
            Directory.SetCurrentDirectory(Root);
        }

        public static string Root => Environment.GetEnvironmentVariable("PTB_HOST");

        public static string Path(string name) => System.IO.Path.Combine(Root, name);

        public static string Read(string name) => File.ReadAllText(Path(name));

        /// <summary>Puts the folder back as the template has it; home/ (logs) stays.</summary>
        public static void Reset()
        {
            foreach (string directory in Directory.GetDirectories(Root))
            {
                if (System.IO.Path.GetFileName(directory) != "home") Directory.Delete(directory, true);
            }
            foreach (string file in Directory.GetFiles(Root)) File.Delete(file);
            Copy(Environment.GetEnvironmentVariable("PTB_TEMPLATE"), Root);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)));
            foreach (string directory in Directory.GetDirectories(from)) Copy(directory, System.IO.Path.Combine(to, System.IO.Path.GetFileName(directory)));
        }
    }
}
