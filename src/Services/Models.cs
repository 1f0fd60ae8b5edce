/*
 * Installs Windows printers in three ways: connecting to a shared printer by UNC path, creating a
 * raw TCP/IP port and a printer bound to an installed driver, or running an INF install through
 * rundll32. Each entry point checks its input and rejects double quotes before the values are
 * placed inside quoted command-line arguments, then starts an external system tool. The shared and
 * TCP/IP paths then poll the printer list until the new printer shows up or a timeout passes.
 * Outcomes come back as an InstallResult with a user-facing message rather than as exceptions;
 * cancellation is the one case that propagates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrinterToolbox.Services
{
    /// <summary>
    /// Message is user-facing text for both success and failure.
    /// </summary>
    internal sealed record InstallResult(bool Success, string Message);

    internal static class PrinterInstaller
    {
        /// <summary>
        /// Trims the input, turns forward slashes into backslashes and makes sure it starts with
        /// "\\", so "srv/hp" and "\srv\hp" both become "\\srv\hp". Input already starting with "\\"
        /// is returned as it is, and null or blank input gives an empty string.
        /// </summary>
        public static string NormalizeUncPath(string input)
        {
            string value = (input ?? string.Empty).Trim().Replace('/', '\\');
            if (value.Length == 0)
            {
                return string.Empty;
            }

            if (value.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return value;
            }

            // TrimStart removes every leading backslash, so a single leading "\" becomes two
            // rather than three.
            return @"\\" + value.TrimStart('\\');
        }

        /// <summary>
        /// Strips slashes of either kind and whitespace from the ends of both parts, so " srv/ "
        /// and "/hp" give "\\srv\hp". If either part ends up empty, the result is an empty string
        /// rather than a partial path.
        /// </summary>
        public static string BuildUncPath(string host, string share)
        {
            string cleanHost = (host ?? string.Empty).Trim().Trim('\\', '/');
            string cleanShare = (share ?? string.Empty).Trim().Trim('\\', '/');
            if (cleanHost.Length == 0 || cleanShare.Length == 0)
            {
                return string.Empty;
            }

            return @"\\" + cleanHost + @"\" + cleanShare;
        }

        public static bool IsValidUncPath(string path)
        {
            // Trailing backslashes are dropped so that "\\srv\hp\" passes. The shortest accepted
            // value, "\\a\b", is 5 characters long.
            string value = (path ?? string.Empty).Trim().TrimEnd('\\');
            if (!value.StartsWith(@"\\", StringComparison.Ordinal) || value.Length < 5)
            {
                return false;
            }

            string rest = value.Substring(2);
            int separator = rest.IndexOf('\\');
            // A separator at index 0 means an empty computer name, as in "\\\hp". Anything after
            // the first separator counts as the share, so "\\srv\hp\x" is accepted.
            if (separator <= 0 || separator >= rest.Length - 1)
            {
                return false;
            }

            string computer = rest.Substring(0, separator).Trim();
            string share = rest.Substring(separator + 1).Trim();
            // Whitespace-only names such as "\\ \hp" are rejected here.
            return computer.Length > 0 && share.Length > 0;
        }

        /// <summary>
        /// Returns the text between the leading "\\" and the next backslash, or the whole rest if
        /// there is none: "\\srv\hp" gives "srv". Input that is not a UNC path gives an empty
        /// string.
        /// </summary>
        public static string GetUncHost(string path)
        {
            string value = (path ?? string.Empty).Trim();
            if (!value.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            string rest = value.Substring(2);
            int separator = rest.IndexOf('\\');
            return (separator < 0 ? rest : rest.Substring(0, separator)).Trim();
        }

        public static async Task<InstallResult> AddNetworkPrinterAsync(string uncPath, CancellationToken cancellationToken)
        {
            // Trailing backslashes are removed so that the last segment split off further down is
            // the share name and not an empty string.
            string path = NormalizeUncPath(uncPath).TrimEnd('\\');
            if (!IsValidUncPath(path) || HasQuote(path))
            {
                return new InstallResult(false, "共享打印机地址格式应为 \\\\计算机名\\共享名");
            }

            string host = GetUncHost(path);
            // Before running the system command, checks that the host accepts TCP connections on
            // port 445 (SMB), so an unreachable server fails quickly.
            bool hostReachable = await NetworkProbe.TcpAsync(host, 445, 1500, cancellationToken).ConfigureAwait(false);
            if (!hostReachable)
            {
                return new InstallResult(false, $"无法连接 {host} 的 445 端口。请确认打印服务器已开机、网络互通、文件和打印机共享已开启。");
            }

            Logger.Info($"开始连接共享打印机：{path}");
            // Only a negative exit code counts as a failure to launch; any other code is ignored,
            // because the polling below decides the outcome.
            ProcessResult result = ShellRunner.PrintUi($"/in /n \"{path}\" /q");
            if (result.ExitCode < 0)
            {
                return new InstallResult(false, "调用系统添加打印机命令失败：" + result.StdErr);
            }

            string shareName = path.Split('\\').Last();
            // Polling, not the exit code, decides success. A match is any network printer whose name
            // ends with the last path segment (e.g. "\\hp" from \\srv\hp) or whose port equals the
            // full path; local printer names hold no backslash.
            bool added = await WaitUntilAsync(() => PrinterApi.GetPrinters().Any(printer =>
                printer.Name.EndsWith("\\" + shareName, StringComparison.OrdinalIgnoreCase) ||
                printer.PortName.Equals(path, StringComparison.OrdinalIgnoreCase)), TimeSpan.FromSeconds(18), cancellationToken).ConfigureAwait(false);

            if (added)
            {
                Logger.Success("共享打印机添加成功：" + path);
                return new InstallResult(true, "共享打印机已添加：" + path);
            }

            // Reached when no matching printer appears within the 18-second polling window.
            return new InstallResult(false, "系统命令已执行，但没有检测到新打印机。请确认共享名正确、账号有访问权限，或先在资源管理器打开该共享路径完成凭据验证后重试。");
        }

        public static async Task<InstallResult> AddTcpIpPrinterAsync(string address, int portNumber, string driverName, string printerName, CancellationToken cancellationToken)
        {
            address = (address ?? string.Empty).Trim();
            if (!NetworkProbe.LooksLikeIpAddress(address))
            {
                return new InstallResult(false, "请输入正确的打印机 IP 地址");
            }

            if (printerName.Trim().Length == 0)
            {
                return new InstallResult(false, "请输入打印机名称");
            }

            if (driverName.Trim().Length == 0)
            {
                return new InstallResult(false, "请选择已安装的打印驱动；若列表为空，请先到“驱动下载”页下载安装");
            }

            if (HasQuote(printerName, driverName))
            {
                return new InstallResult(false, "打印机名称和驱动名称不能包含双引号");
            }

            // The driver must already be installed; the name is compared without regard to case.
            if (!PrinterApi.GetDrivers().Any(driver => string.Equals(driver.Name, driverName, StringComparison.OrdinalIgnoreCase)))
            {
                return new InstallResult(false, $"系统中找不到驱动“{driverName}”，请在“驱动下载”页安装后再试");
            }

            string portName = "IP_" + address;
            string? scriptsDirectory = FindScriptsDirectory();
            if (scriptsDirectory is null)
            {
                return new InstallResult(false, "系统中缺少打印管理脚本（Printing_Admin_Scripts），无法创建 TCP/IP 端口");
            }

            if (!TcpPortExists(portName))
            {
                Logger.Info($"创建 TCP/IP 打印端口：{portName} -> {address}:{portNumber}");
                ProcessResult portResult = RunScript(Path.Combine(scriptsDirectory, "prnport.vbs"),
                    $"-a -r \"{portName}\" -h {address} -o raw -n {portNumber}");
                // A nonzero exit code is tolerated if the port exists afterwards.
                if (portResult.ExitCode != 0 && !TcpPortExists(portName))
                {
                    return new InstallResult(false, "创建端口失败：" + Describe(portResult));
                }
            }

            Logger.Info($"添加打印机：{printerName}（驱动 {driverName}，端口 {portName}）");
            // The exit code is not checked here; it is used only to build the message when the
            // printer fails to appear within 6 seconds.
            ProcessResult addResult = RunScript(Path.Combine(scriptsDirectory, "prnmngr.vbs"),
                $"-a -p \"{printerName}\" -m \"{driverName}\" -r \"{portName}\"");

            bool added = await WaitUntilAsync(() => PrinterApi.GetPrinters().Any(printer =>
                string.Equals(printer.Name, printerName, StringComparison.OrdinalIgnoreCase)), TimeSpan.FromSeconds(6), cancellationToken).ConfigureAwait(false);

            if (added)
            {
                Logger.Success($"打印机添加成功：{printerName}（{portName}）");
                return new InstallResult(true, $"打印机已添加：{printerName}");
            }

            if (addResult.ExitCode != 0)
            {
                return new InstallResult(false, "添加打印机失败：" + Describe(addResult));
            }

            return new InstallResult(false, "命令已执行，但未检测到新打印机，请到“打印机管理”页刷新查看");
        }

        /// <summary>
        /// Checks that the INF file exists and rejects quotes, then runs PrintUIEntry /if, adding
        /// the /b name and /r port options only when they are non-blank. There is no polling: once
        /// the process exits and a fixed delay passes, it reports success whatever the exit code
        /// was.
        /// </summary>
        public static async Task<InstallResult> AddPrinterFromInfAsync(string infPath, string printerName, string portName, CancellationToken cancellationToken)
        {
            if (!File.Exists(infPath))
            {
                return new InstallResult(false, "找不到驱动 INF 文件");
            }

            if (HasQuote(infPath, printerName, portName))
            {
                return new InstallResult(false, "打印机名称和端口名称不能包含双引号");
            }

            string arguments = $"printui.dll,PrintUIEntry /if /f \"{infPath}\"" +
                (printerName.Trim().Length > 0 ? $" /b \"{printerName}\"" : string.Empty) +
                (portName.Trim().Length > 0 ? $" /r \"{portName}\"" : string.Empty) +
                " /q";

            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "rundll32.exe"),
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using var process = Process.Start(psi);
                if (process is null)
                {
                    return new InstallResult(false, "无法启动驱动安装程序");
                }

                // Cancelling ends only this wait; the started process is not stopped here.
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, while any other exception
                // becomes a failure result.
                throw;
            }
            catch (Exception ex)
            {
                return new InstallResult(false, "调用驱动安装失败：" + ex.Message);
            }

            await Task.Delay(1500, cancellationToken).ConfigureAwait(false);
            Logger.Info($"已通过 INF 安装打印机：{infPath}");
            return new InstallResult(true, "驱动安装程序已执行。若没有出现新的打印机，请在“打印机管理”页刷新，或到“设备和打印机”中查看未指定设备的打印机。");
        }

        /// <summary>
        /// Opens the interactive system add-printer dialog; the process result is ignored.
        /// </summary>
        public static void OpenAddPrinterWizard()
        {
            ShellRunner.PrintUi("/il");
        }

        /// <summary>
        /// Null entries are skipped; returns true if any value contains a double quote.
        /// </summary>
        private static bool HasQuote(params string[] values)
        {
            return values.Any(value => value != null && value.IndexOf('"') >= 0);
        }

        /// <summary>
        /// A port exists when its key is present under the Standard TCP/IP Port monitor in the
        /// registry. Any error while opening the key counts as missing, which makes the TCP/IP path
        /// try to create the port.
        /// </summary>
        private static bool TcpPortExists(string portName)
        {
            try
            {
                using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + portName);
                return key is not null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first subdirectory of System32\Printing_Admin_Scripts that holds both
        /// prnport.vbs and prnmngr.vbs, in the order the file system lists them. The fallback to
        /// the root folder checks only prnport.vbs, and any I/O error gives null.
        /// </summary>
        private static string? FindScriptsDirectory()
        {
            try
            {
                string printing = Path.Combine(Environment.SystemDirectory, "Printing_Admin_Scripts");
                if (!Directory.Exists(printing))
                {
                    return null;
                }

                foreach (string directory in Directory.EnumerateDirectories(printing))
                {
                    if (File.Exists(Path.Combine(directory, "prnport.vbs")) && File.Exists(Path.Combine(directory, "prnmngr.vbs")))
                    {
                        return directory;
                    }
                }

                return File.Exists(Path.Combine(printing, "prnport.vbs")) ? printing : null;
            }
            catch
            {
                return null;
            }
        }

        private static ProcessResult RunScript(string scriptPath, string arguments)
        {
            // //nologo keeps the cscript banner out of StdOut, so only the script's own output is
            // logged and passed on to Describe.
            ProcessResult result = ShellRunner.Run(
                Path.Combine(Environment.SystemDirectory, "cscript.exe"),
                $"//nologo \"{scriptPath}\" {arguments}",
                45000,
                true);
            if (!string.IsNullOrWhiteSpace(result.StdOut))
            {
                Logger.Info(result.StdOut.Trim());
            }

            return result;
        }

        /// <summary>
        /// Joins StdErr and StdOut with " / ", skipping blank ones, and falls back to the exit code
        /// when both are empty (for example "错误码 5"). Line breaks become spaces so the message
        /// stays on one line.
        /// </summary>
        private static string Describe(ProcessResult result)
        {
            var builder = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(result.StdErr))
            {
                builder.Append(result.StdErr.Trim());
            }

            if (!string.IsNullOrWhiteSpace(result.StdOut))
            {
                if (builder.Length > 0)
                {
                    builder.Append(" / ");
                }

                builder.Append(result.StdOut.Trim());
            }

            if (builder.Length == 0)
            {
                builder.Append("错误码 ").Append(result.ExitCode);
            }

            return builder.ToString().Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Calls the predicate at once and then every 400 ms until the timeout; with 6 seconds that
        /// is at most about 15 tries. An exception thrown by the predicate counts as false, while
        /// cancellation throws from ThrowIfCancellationRequested or from Task.Delay.
        /// </summary>
        private static async Task<bool> WaitUntilAsync(Func<bool> predicate, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (predicate())
                    {
                        return true;
                    }
                }
                catch
                {
                    // Retry until timeout.
                }

                await Task.Delay(400, cancellationToken).ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// Accepts any string that IPAddress.TryParse accepts, including IPv6; value must not be
        /// null.
        /// </summary>
        public static bool IsValidPrinterAddress(string value)
        {
            return System.Net.IPAddress.TryParse(value.Trim(), out _);
        }
    }

    /// <summary>
    /// Describes a repair step by Id, Title and Description; Recommended is a flag carried for
    /// callers.
    /// </summary>
    internal sealed record RepairStepDefinition(string Id, string Title, string Description, bool Recommended);
}
