using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PrinterToolbox.Services
{
    /// <summary>
    /// A negative ExitCode means the program could not be started or ran past its timeout.
    /// A timeout of 0 starts the program and leaves it running.
    /// </summary>
    internal sealed record ProcessResult(int ExitCode, string StdOut, string StdErr);

    internal static class ShellRunner
    {
        public static ProcessResult Run(string fileName, string arguments, int timeoutMilliseconds, bool capture)
        {
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = capture,
                RedirectStandardError = capture
            };
            try
            {
                using (var process = new Process { StartInfo = psi })
                {
                    if (capture)
                    {
                        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
                        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
                    }
                    process.Start();
                    if (timeoutMilliseconds == 0)
                    {
                        return new ProcessResult(0, string.Empty, string.Empty);
                    }
                    if (capture)
                    {
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                    }
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        try { process.Kill(); } catch { }
                        return new ProcessResult(-2, stdout.ToString(), $"{Path.GetFileName(fileName)} 超过 {timeoutMilliseconds / 1000} 秒未结束，已终止");
                    }
                    // The parameterless wait lets the asynchronous readers drain the last lines.
                    process.WaitForExit();
                    return new ProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString());
                }
            }
            catch (Exception ex)
            {
                return new ProcessResult(-1, string.Empty, ex.Message);
            }
        }

        public static ProcessResult PrintUi(string arguments)
        {
            // Connecting a share (/in) and the test page (/k) report through their exit code; the other
            // commands open a window that keeps rundll32 running while it is open, so nothing waits for them.
            bool waits = arguments.StartsWith("/in ") || arguments.StartsWith("/k ");
            return Run(Path.Combine(Environment.SystemDirectory, "rundll32.exe"), "printui.dll,PrintUIEntry " + arguments, waits ? 120000 : 0, waits);
        }

        public static void Open(string fileName, string arguments = null)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo { FileName = fileName, Arguments = arguments ?? string.Empty, UseShellExecute = true })) { }
            }
            catch (Exception ex)
            {
                Logger.Warn($"无法打开 {fileName}：{ex.Message}");
            }
        }
    }
}
