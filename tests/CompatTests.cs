/*
 * Checks two small services: the logger's size-based rotation, and ShellRunner's capture of exit
 * code, standard output and standard error, including a program that cannot start.
 */
using System.IO;
using PrinterToolbox.Services;
using Xunit;

namespace PrinterToolbox.Tests
{
    public class CompatTests
    {
        [Fact]
        public void LoggerRotatesPastTwoMegabytesOverTheOldFile()
        {
            string log = Logger.LogFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllText(log + ".old", "older");
            // The log is one byte over 2 MiB, so the next write must move it to .old, replacing
            // the existing .old, and start a fresh log holding the new line.
            File.WriteAllBytes(log, new byte[2 * 1024 * 1024 + 1]);

            Logger.Info("rotated");

            Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(log + ".old").Length);
            Assert.Contains("rotated", File.ReadAllText(log));
        }

        [Fact]
        public void ShellRunnerReportsExitCodeOutputAndStartFailure()
        {
            ProcessResult result = ShellRunner.Run("sh", "-c \"echo out; echo err >&2; exit 3\"", 10000, true);
            Assert.Equal(3, result.ExitCode);
            Assert.Equal("out", result.StdOut.Trim());
            Assert.Equal("err", result.StdErr.Trim());

            // A start failure is expected to give a negative exit code and a non-empty error text,
            // not an exception.
            ProcessResult missing = ShellRunner.Run("no-such-program.exe", string.Empty, 10000, true);
            Assert.True(missing.ExitCode < 0);
            Assert.NotEmpty(missing.StdErr);
        }
    }
}
