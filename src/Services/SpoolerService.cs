/*
 * Reports and controls Windows services, by default the print spooler, by running sc.exe and
 * reading its output, and counts or deletes the files in the spool folder. GetStatus, TryStart,
 * TryStop and TrySetAutomatic each run sc through Sc, take a result code from ErrorCode and turn
 * it into Chinese text. WaitForState polls GetStatus until the wanted state text appears.
 * ClearPrintQueue chains these steps: stop and wait, end spoolsv if the wait failed, delete the
 * spool files, count what is left, then start and wait again. Nothing is kept between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrinterToolbox.Services
{
    /// <summary>
    /// Exists false means sc found no service or gave no state; the Summary then shows the state
    /// text 未安装.
    /// </summary>
    internal sealed record SpoolerStatus(bool Exists, bool Running, string StateText, string StartModeText)
    {
        public string Summary => Running ? "运行正常" : StateText;
    }

    /// <summary>
    /// Remaining is the number of files still in the spool folder after deletion.
    /// </summary>
    internal sealed record ClearQueueResult(int Remaining, string Message);

    /// <summary>
    /// Services go through sc.exe, reading its numeric STATE and START_TYPE codes, which do not
    /// change with the system language.
    /// </summary>
    internal static class SpoolerService
    {
        /// <summary>
        /// Indexed by the numeric STATE code, so 4 gives 正在运行; GetStatus only indexes codes 1 to 7,
        /// so the entry at 0 is never chosen.
        /// </summary>
        private static readonly string[] StateTexts = { "未安装", "已停止", "正在启动", "正在停止", "正在运行", "正在继续", "正在暂停", "已暂停" };

        /// <summary>
        /// Spool folder under the system directory, scanned and emptied by the queue methods.
        /// </summary>
        public static string SpoolDirectory => Path.Combine(Environment.SystemDirectory, "spool", "PRINTERS");

        public static SpoolerStatus GetStatus(string serviceName = "Spooler")
        {
            ProcessResult query = Sc("query " + serviceName);
            Match state = Regex.Match(query.StdOut, @"\bSTATE\s*:\s*(\d+)");
            // Code 1060 or output without a STATE line counts as not installed, so an sc run that
            // could not start at all also reports not installed.
            if (ErrorCode(query) == 1060 || !state.Success)
            {
                return new SpoolerStatus(false, false, "未安装", "—");
            }

            int code = int.Parse(state.Groups[1].Value);
            // START_TYPE 2, 3 and 4 map to automatic, manual and disabled; any other number reads
            // as 系统, and a missing line reads as 未知.
            Match start = Regex.Match(Sc("qc " + serviceName).StdOut, @"\bSTART_TYPE\s*:\s*(\d+)");
            string startMode = !start.Success ? "未知" : start.Groups[1].Value == "2" ? "自动" : start.Groups[1].Value == "3" ? "手动" : start.Groups[1].Value == "4" ? "禁用" : "系统";
            // Running is true only for STATE 4.
            return new SpoolerStatus(true, code == 4, code >= 1 && code <= 7 ? StateTexts[code] : "未知状态", startMode);
        }

        public static bool TryStart(out string message)
        {
            return TryStart("Spooler", out message);
        }

        /// <summary>
        /// A 0 result only means sc accepted the start request, and already running (1056) also
        /// counts as success; callers use WaitForState to confirm the service really runs.
        /// </summary>
        public static bool TryStart(string service, out string message)
        {
            ProcessResult result = Sc("start " + service);
            int code = ErrorCode(result);
            message = code == 0 ? Label(service) + "正在启动"
                : code == 1056 ? Label(service) + "已在运行"
                : code == 1058 ? Label(service) + "已被禁用，无法启动"
                : Failure(service, "启动", result, code);
            return code == 0 || code == 1056;
        }

        public static bool TryStop(out string message)
        {
            // Always targets Spooler; already stopped (1062) counts as success just as an accepted
            // stop does.
            ProcessResult result = Sc("stop Spooler");
            int code = ErrorCode(result);
            message = code == 0 ? "打印服务正在停止"
                : code == 1062 ? "打印服务已停止"
                : Failure("Spooler", "停止", result, code);
            return code == 0 || code == 1062;
        }

        /// <summary>
        /// Polls every 250 ms until the state text matches, the service vanishes or timeoutMs
        /// passes. Each poll runs sc twice, so the real wait can exceed timeoutMs. For example,
        /// 15000 shows as 15 秒 in the timeout message.
        /// </summary>
        public static bool WaitForState(bool running, int timeoutMs, out string message)
        {
            string wanted = running ? "正在运行" : "已停止";
            Stopwatch timer = Stopwatch.StartNew();
            SpoolerStatus status = GetStatus();
            while (status.Exists && status.StateText != wanted && timer.ElapsedMilliseconds < timeoutMs)
            {
                System.Threading.Thread.Sleep(250);
                status = GetStatus();
            }

            // Checked after the loop, so a match on the final poll still succeeds.
            if (status.StateText == wanted)
            {
                message = running ? "打印服务已启动" : "打印服务已停止";
                return true;
            }

            message = !status.Exists ? "系统中没有 Print Spooler 服务"
                : $"等待打印服务{(running ? "启动" : "停止")}超时（{timeoutMs / 1000.0:0.#} 秒），当前状态：{status.StateText}";
            return false;
        }

        public static bool TrySetAutomatic(out string message)
        {
            return TrySetAutomatic("Spooler", out message);
        }

        public static bool TrySetAutomatic(string service, out string message)
        {
            // sc needs the space after "start=", so the option is written as two tokens.
            ProcessResult result = Sc($"config {service} start= auto");
            int code = ErrorCode(result);
            message = code == 0 ? Label(service) + "已设为自动启动" : Failure(service, "设置自动启动", result, code);
            return code == 0;
        }

        /// <summary>
        /// Counts only files directly in the spool folder and sums their sizes; a missing folder
        /// gives (0, 0).
        /// </summary>
        public static (int count, long bytes) GetQueueFiles()
        {
            if (!Directory.Exists(SpoolDirectory))
            {
                return (0, 0);
            }

            FileInfo[] files = new DirectoryInfo(SpoolDirectory).GetFiles();
            return (files.Length, files.Sum(file => file.Length));
        }

        /// <summary>
        /// A file that cannot be deleted is logged and skipped, so the result counts only
        /// successful deletions.
        /// </summary>
        public static int DeleteQueueFiles()
        {
            if (!Directory.Exists(SpoolDirectory))
            {
                return 0;
            }

            int deleted = 0;
            foreach (string file in Directory.GetFiles(SpoolDirectory))
            {
                try
                {
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"删除后台打印文件 {Path.GetFileName(file)} 失败：{ex.Message}");
                }
            }

            return deleted;
        }

        /// <summary>停止服务（停不下来时结束 spoolsv）、删除后台文件，再启动服务。</summary>
        public static ClearQueueResult ClearPrintQueue()
        {
            // The stop message is overwritten because only the wait decides the outcome.
            TryStop(out string message);
            // If the spooler has not stopped within 15 s, or the service is missing, every spoolsv
            // process is ended. Each process gets up to 5 s to exit, and failures are logged
            // rather than stopping the clear.
            if (!WaitForState(false, 15000, out message))
            {
                foreach (Process process in Process.GetProcessesByName("spoolsv"))
                {
                    try
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("结束 spoolsv 进程失败：" + ex.Message);
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }

            // Counting again after deleting gives the files that survived.
            int deleted = DeleteQueueFiles();
            int remaining = GetQueueFiles().count;
            // The 20 s wait runs only when the start was accepted or the service already ran;
            // message keeps the text of whichever step failed.
            bool started = TryStart(out message) && WaitForState(true, 20000, out message);
            // For example, 5 deleted and 0 remaining with a successful restart gives 已清除 5
            // 个后台打印文件，打印服务已重新启动.
            string text = remaining == 0 ? $"已清除 {deleted} 个后台打印文件" : $"已删除 {deleted} 个文件，仍有 {remaining} 个无法删除";
            return new ClearQueueResult(remaining, text + (started ? "，打印服务已重新启动" : "；" + message));
        }

        private static ProcessResult Sc(string arguments)
        {
            // Every sc call captures output and is ended after 30 s, which ShellRunner reports as
            // exit code -2.
            return ShellRunner.Run(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments, 30000, capture: true);
        }

        /// <summary>sc prints a failure as "[SC] … FAILED 1060:" and exits with the same code.</summary>
        private static int ErrorCode(ProcessResult result)
        {
            // Takes the first digits followed by a colon on the first line that starts with [SC],
            // so "[SC] StartService FAILED 1056:" gives 1056. Without such a line the process exit
            // code is used, which is 0 for a plain success.
            Match match = Regex.Match(result.StdOut, @"^\[SC\][^\r\n]*?(\d+):", RegexOptions.Multiline);
            return match.Success ? int.Parse(match.Groups[1].Value) : result.ExitCode;
        }

        private static string Label(string service)
        {
            // Spooler is shown by its Chinese name, and any other service by its own name.
            return service == "Spooler" ? "打印服务" : service + " 服务";
        }

        private static string Failure(string service, string action, ProcessResult result, int code)
        {
            // 1060 and 5 get fixed texts. Any other code shows its number plus the last non-empty
            // output line that is not an [SC] line, which is normally sc's own description of the
            // error.
            if (code == 1060)
            {
                return Label(service) + "未安装";
            }

            if (code == 5)
            {
                return $"{action}{Label(service)}被拒绝，请以管理员身份运行";
            }

            string detail = (result.StdOut + result.StdErr).Split('\n').Select(line => line.Trim())
                .LastOrDefault(line => line.Length > 0 && !line.StartsWith("[SC]")) ?? string.Empty;
            return $"{action}{Label(service)}失败（{code}）" + (detail.Length > 0 ? "：" + detail : string.Empty);
        }
    }
}
