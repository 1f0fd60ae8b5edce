/*
 * Runs a catalogue of Windows printing and sharing repairs one step at a time. Run walks a
 * caller-supplied list of step definitions and Execute maps each step's Id string to a private
 * handler. Each handler returns a (state, message) pair, which Run times, passes to the progress
 * callback and writes to Logger. The handlers share no fields; they act on services through
 * SpoolerService, on printers through PrinterApi, on the registry directly, and on firewall rules
 * and ACLs through ShellRunner. In Definitions order, jobs are purged before the spooler stops,
 * spool files are deleted after the stop step, and the spooler restarts before the offline and
 * default-printer checks. Cancellation is rethrown out of Run, while any other handler exception
 * becomes a Failed step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace PrinterToolbox.Services
{
    /// <summary>
    /// 打印服务修复流程：每一步独立执行、独立上报结果，任何一步失败都不影响后续步骤。
    /// </summary>
    internal static class RepairService
    {
        /// <summary>
        /// Steps run in this order when the whole list is passed to Run. Each Id must match a case
        /// in Execute, or the step is reported as Skipped. Title is used in log lines, and the
        /// other two strings and the flag are not read by this class.
        /// </summary>
        public static IReadOnlyList<RepairStepDefinition> Definitions { get; } = new[]
        {
            new RepairStepDefinition("admin", "检查管理员权限", "确认程序以管理员身份运行", true),
            new RepairStepDefinition("pnp", "修复 0x0000011b 报错", "关闭 RPC 隐私验证并重启打印服务，解决网络打印机报错 0x0000011b", false),
            new RepairStepDefinition("jobs", "取消卡住的打印任务", "清空所有打印机中排队、卡住的任务", true),
            new RepairStepDefinition("stuck", "结束卡死 spoolsv", "打印服务长时间停在启动/停止状态时结束其进程", false),
            new RepairStepDefinition("stop", "停止打印服务", "停止服务，为清理后台文件做准备", true),
            new RepairStepDefinition("clean", "清空后台打印文件", "强制删除 spool\\PRINTERS 中的残留文件（删不掉时结束 spoolsv 重试）", true),
            new RepairStepDefinition("acl", "修复打印后台目录权限", "重设 spool 目录 ACL（SYSTEM / 管理员 / 所有者）", true),
            new RepairStepDefinition("auto", "设置打印服务为自动启动", "把 Print Spooler 启动类型改为自动", true),
            new RepairStepDefinition("start", "启动打印服务", "重新启动 Print Spooler 并等待就绪", true),
            new RepairStepDefinition("rpc", "检查 RPC 打印依赖服务", "RPC 未运行时尝试启动", true),
            new RepairStepDefinition("offline", "清除打印机脱机状态", "去掉所有打印机的“脱机使用打印机”标志", true),
            new RepairStepDefinition("default", "校验默认打印机", "没有默认打印机时自动设置一台", true),
            new RepairStepDefinition("ports", "检查打印端口占用", "查看本机 9100/631/515 是否被其他程序监听", true),
            new RepairStepDefinition("deadports", "检测失效的 TCP/IP 端口", "列出地址无法连接的打印端口（只报告，不删除）", false),
            new RepairStepDefinition("share_svc", "共享服务（Server/Workstation）", "启动并设为自动，网络打印机共享依赖这两个服务", true),
            new RepairStepDefinition("share_discovery", "网络发现服务", "启动 FDResPub / SSDPSRV / upnphost，让共享打印机在“网络”里可见", true),
            new RepairStepDefinition("share_fw", "放行共享防火墙端口", "启用“文件和打印机共享/网络发现”规则，并放行 445、139 端口", true),
            new RepairStepDefinition("share_guest", "允许来宾访问共享打印机", "关闭密码保护的共享，允许匿名/来宾访问（安全性略降）", false),
            new RepairStepDefinition("share_ports", "检查共享端口监听", "查看 445（SMB）与 139（NetBIOS）是否正在监听", true),
            new RepairStepDefinition("share_smb1", "启用 SMB1 / NetBIOS 兼容", "老打印机（XP/2003/部分一体机）共享常需 SMB1 与 NetBIOS，需重启生效", false),
            new RepairStepDefinition("share_signing", "关闭 SMB 签名限制", "Win11 主机常见的“出现了扩展错误”，关闭 SMB 签名要求", false),
            new RepairStepDefinition("share_default", "修复 0x00000709 默认打印机", "关闭“让 Windows 管理默认打印机”，避免 709 报错", true),
        };

        /// <summary>修复进度回调：(步骤序号, 状态, 说明, 耗时)。</summary>
        public static void Run(IReadOnlyList<RepairStepDefinition> steps, Action<int, StepState, string, TimeSpan> report, CancellationToken cancellationToken)
        {
            // The callback receives the loop index, not the step Id, so the caller maps progress
            // back to its own list position. The same index is reported twice per step: first as
            // Running with zero elapsed time, then with the final state and duration.
            for (int index = 0; index < steps.Count; index++)
            {
                // A cancel takes effect at the next step boundary at the latest. Throwing here
                // happens before the Running report, so the step that would have run next is never
                // reported at all.
                cancellationToken.ThrowIfCancellationRequested();
                RepairStepDefinition step = steps[index];
                report(index, StepState.Running, "正在处理…", TimeSpan.Zero);
                // The stopwatch covers only Execute. The Running report and the 150 ms pause that
                // follows a step are not counted in the reported duration.
                Stopwatch timer = Stopwatch.StartNew();
                StepState state;
                string message;
                // Handlers can throw, for example WriteDword rethrows registry failures. Wrapping
                // each step keeps one failure from ending the whole run.
                try
                {
                    (state, message) = Execute(step.Id, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than turned into a Failed step, so the run
                    // stops. The step already reported as Running gets no final report.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception becomes Failed, and only its message is shown to the
                    // user. The full exception text, including the stack trace, goes to the log.
                    state = StepState.Failed;
                    message = ex.Message;
                    Logger.Error($"修复项“{step.Title}”失败：{ex}");
                }

                timer.Stop();
                report(index, state, message, timer.Elapsed);
                // Failed, Warning and Skipped get their own log levels. Every other state, in
                // practice Success, falls through to LogLevel.Success.
                LogLevel level = state == StepState.Failed ? LogLevel.Error :
                                 state == StepState.Warning ? LogLevel.Warning :
                                 state == StepState.Skipped ? LogLevel.Info : LogLevel.Success;
                Logger.Write(level, $"修复 · {step.Title}：{message}");

                // 每步之间稍作停顿，让界面有时间刷新，也避免连续操作注册表。
                if (index < steps.Count - 1)
                {
                    // The pause is skipped after the last step, so Run returns without a trailing
                    // delay. With all 22 catalogue steps the pauses add 21 × 150 ms, about 3.2 s.
                    Thread.Sleep(150);
                }
            }
        }

        /// <summary>
        /// Picks the largest of MB, KB or B that the value reaches, using 1024-based units and one
        /// decimal place. For example, 1,572,864 bytes gives "1.5 MB", 2048 gives "2.0 KB" and 1023
        /// stays "1023 B". Zero and negative values fall to the bytes branch. ToString uses the
        /// current culture, so the decimal separator follows the thread culture.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024)
            {
                return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            }
            if (bytes >= 1024L)
            {
                return (bytes / 1024.0).ToString("0.0") + " KB";
            }
            return bytes + " B";
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive step Id. An Id that is missing from the switch
        /// yields Skipped instead of throwing. Only the handlers that receive the token can stop
        /// midway; the rest run to completion once started.
        /// </summary>
        private static (StepState State, string Message) Execute(string id, CancellationToken cancellationToken)
        {
            // Lets a cancel requested after the Running report stop the step before its handler
            // touches anything.
            cancellationToken.ThrowIfCancellationRequested();
            switch (id)
            {
                case "admin":
                    return CheckAdmin();
                case "pnp":
                    return FixRpcPrivacy();
                case "jobs":
                    return CancelJobs(cancellationToken);
                case "stuck":
                    return KillStuckSpooler();
                case "stop":
                    return StopSpooler();
                case "clean":
                    return CleanSpoolFiles();
                case "acl":
                    return RepairSpoolAcl();
                case "auto":
                    return SetAutoStart();
                case "start":
                    return StartSpooler();
                case "rpc":
                    return CheckRpc();
                case "offline":
                    return ClearOffline();
                case "default":
                    return ValidateDefaultPrinter();
                case "ports":
                    return CheckPortUsage(cancellationToken);
                case "deadports":
                    return CheckDeadPorts(cancellationToken);
                case "share_svc":
                    return FixShareServices();
                case "share_discovery":
                    return FixShareDiscovery();
                case "share_fw":
                    return FixShareFirewall();
                case "share_guest":
                    return FixShareGuestAccess();
                case "share_ports":
                    return CheckSharePorts(cancellationToken);
                case "share_smb1":
                    return EnableSmb1Compat();
                case "share_signing":
                    return RelaxSmbSigning();
                case "share_default":
                    return FixDefaultPrinter709();
                default:
                    return (StepState.Skipped, "未知修复项，已跳过");
            }
        }

        private static (StepState State, string Message) CheckAdmin()
        {
            // Missing elevation is only a warning. Later steps still run and report their own
            // failures if they lack rights.
            if (!AppEnvironment.IsElevated)
            {
                return (StepState.Warning, "未以管理员身份运行，部分修复步骤可能失败");
            }

            return (StepState.Success, "已获得管理员权限");
        }

        /// <summary>
        /// 修复 0x0000011b：该错误通常由打印后台程序对 RPC 打印会话的隐私验证校验失败引起，
        /// 把 RpcAuthnLevelPrivacyEnabled 设为 0 后，网络打印机/部分驱动可恢复正常。
        /// </summary>
        private static (StepState State, string Message) FixRpcPrivacy()
        {
            // The value is first read through a read-only key, so the no-change case succeeds even
            // without write access. A writable key is opened only when a change is needed.
            try
            {
                object original;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print"))
                {
                    if (key == null)
                    {
                        return (StepState.Failed, @"无法打开注册表项 HKLM\SYSTEM\CurrentControlSet\Control\Print");
                    }

                    // GetValue returns null when the value is absent. The final message then
                    // reports the original value as "不存在".
                    original = key.GetValue("RpcAuthnLevelPrivacyEnabled");
                }

                // Only a value read back as int 0 counts as already done. A missing value, a 1, or
                // a value stored as another registry type all lead to the write below.
                if (original is int current && current == 0)
                {
                    return (StepState.Success, "RPC 隐私验证已关闭，无需修改");
                }

                // A null writable key is reported as missing write rights. An
                // UnauthorizedAccessException raised while opening or writing is caught by the
                // handler below.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print", writable: true))
                {
                    if (key == null)
                    {
                        return (StepState.Failed, "没有注册表写入权限，请以管理员身份运行");
                    }

                    key.SetValue("RpcAuthnLevelPrivacyEnabled", 0, RegistryValueKind.DWord);
                }

                // A failed restart does not fail the step. It only changes the message suffix,
                // which tells the user to restart the service or the computer manually.
                string restarted = RestartSpooler() ? "，已重启打印服务" : "，请重启电脑或手动重启打印服务后生效";
                // For example, a previous DWORD of 1 yields "原值 1", and a missing value yields "原值
                // 不存在".
                return (StepState.Success, "已把 RpcAuthnLevelPrivacyEnabled 设为 0（原值 " + (original != null ? original.ToString() ?? "未知" : "不存在") + "）" + restarted);
            }
            catch (UnauthorizedAccessException)
            {
                return (StepState.Failed, "没有注册表写入权限，请以管理员身份运行，或在安全软件中放行");
            }
            catch (Exception ex)
            {
                return (StepState.Failed, "修改打印注册表失败：" + ex.Message);
            }
        }

        /// <summary>先停后启打印服务，让注册表配置立刻生效。</summary>
        private static bool RestartSpooler()
        {
            // The service is stopped only if it is running, with a wait of up to 15 s for it to
            // stop. It is then started, with a wait of up to 20 s for it to run. The first call
            // that fails returns false, and the messages from the out parameters are discarded.
            string message;
            if (SpoolerService.GetStatus().Running)
            {
                if (!SpoolerService.TryStop(out message) || !SpoolerService.WaitForState(false, 15000, out message))
                {
                    return false;
                }
            }

            return SpoolerService.TryStart(out message) && SpoolerService.WaitForState(true, 20000, out message);
        }

        private static (StepState State, string Message) CancelJobs(CancellationToken cancellationToken)
        {
            int printerCount = 0;
            int jobCount = 0;
            int failed = 0;
            // Printers with no queued jobs are skipped and not counted. A printer adds to
            // printerCount and jobCount only when PurgeJobs returns true. The job count is the
            // number listed before the purge.
            foreach (PrinterInfo printer in PrinterApi.GetPrinters())
            {
                // Checked once per printer, so a cancel can stop the step between printers, after
                // a purge has already happened on earlier ones.
                cancellationToken.ThrowIfCancellationRequested();
                IReadOnlyList<PrintJobInfo> jobs = PrinterApi.GetJobs(printer.Name);
                if (jobs.Count == 0)
                {
                    continue;
                }

                if (PrinterApi.PurgeJobs(printer.Name))
                {
                    printerCount++;
                    jobCount += jobs.Count;
                }
                else
                {
                    failed++;
                }
            }

            // For example, with three printers holding jobs, two purged with 5 jobs in total and
            // one failed, the result is Warning "1 台打印机的任务清空失败，已清空 2 台打印机的 5 个任务". When nothing
            // was purged, the suffix is omitted.
            if (failed > 0)
            {
                return (StepState.Warning, $"{failed} 台打印机的任务清空失败" + (jobCount > 0 ? $"，已清空 {printerCount} 台打印机的 {jobCount} 个任务" : string.Empty));
            }

            // Both outcomes are Success. No jobs anywhere, including having no printers, gives
            // "没有卡住的打印任务".
            return jobCount > 0
                ? (StepState.Success, $"已清空 {printerCount} 台打印机的 {jobCount} 个任务")
                : (StepState.Success, "没有卡住的打印任务");
        }

        private static (StepState State, string Message) KillStuckSpooler()
        {
            SpoolerStatus status = SpoolerService.GetStatus();
            if (!status.Exists)
            {
                return (StepState.Failed, "系统中没有 Print Spooler 服务");
            }

            string stateText = status.StateText;
            // "Stuck" means the localized state text exactly equals the starting or stopping
            // wording. Any other text counts as not stuck, and the step returns without killing
            // anything.
            bool stuck = stateText == "正在启动" || stateText == "正在停止";
            if (!stuck)
            {
                return (StepState.Success, status.Running ? "打印服务运行正常，无需结束进程" : "打印服务已停止，无需结束进程");
            }

            int killed = 0;
            // Every process named spoolsv is targeted. Each Process object is disposed in finally,
            // whether or not Kill succeeded.
            foreach (Process process in Process.GetProcessesByName("spoolsv"))
            {
                try
                {
                    process.Kill();
                    // The WaitForExit result is ignored. A process counts as killed once Kill did
                    // not throw, even if it has not exited within 5 s.
                    process.WaitForExit(5000);
                    killed++;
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

            return killed > 0
                ? (StepState.Success, $"已结束 {killed} 个卡住的 spoolsv 进程")
                : (StepState.Warning, "服务处于过渡状态，但没有找到可结束的 spoolsv 进程");
        }

        /// <summary>
        /// A rejected stop command gives Failed. A stop that is accepted but does not reach the
        /// stopped state within 20 s gives Warning, so a slow stop is reported differently from a
        /// refused one.
        /// </summary>
        private static (StepState State, string Message) StopSpooler()
        {
            SpoolerStatus status = SpoolerService.GetStatus();
            if (!status.Exists)
            {
                return (StepState.Failed, "系统中没有 Print Spooler 服务");
            }

            if (!status.Running)
            {
                return (StepState.Success, "打印服务当前已停止");
            }

            if (!SpoolerService.TryStop(out string message))
            {
                return (StepState.Failed, message);
            }

            if (!SpoolerService.WaitForState(false, 20000, out message))
            {
                return (StepState.Warning, message);
            }

            return (StepState.Success, "打印服务已停止");
        }

        private static (StepState State, string Message) CleanSpoolFiles()
        {
            (int beforeCount, long beforeBytes) = SpoolerService.GetQueueFiles();
            int deleted = SpoolerService.DeleteQueueFiles();
            (int afterCount, _) = SpoolerService.GetQueueFiles();

            if (afterCount == 0)
            {
                // For example, 4 files totalling 3,145,728 bytes, all removed, give "已清理 4 个文件，释放
                // 3.0 MB". The freed size is the pre-delete total, which is accurate only because
                // this branch requires that no files remain.
                return beforeCount == 0
                    ? (StepState.Success, "后台打印目录为空")
                    : (StepState.Success, $"已清理 {deleted} 个文件，释放 {FormatSize(beforeBytes)}");
            }

            // Any file that remains makes the step a Warning. Only the count is reported, not the
            // file names.
            return (StepState.Warning, $"仍有 {afterCount} 个文件无法删除（可能被其他程序占用）");
        }

        private static (StepState State, string Message) RepairSpoolAcl()
        {
            // Both paths hang off the system directory, for example C:\Windows\System32\spool and
            // its PRINTERS subfolder.
            string spoolFolder = Path.Combine(Environment.SystemDirectory, "spool");
            string printersFolder = Path.Combine(spoolFolder, "PRINTERS");

            try
            {
                // CreateDirectory does nothing if the folder exists. It makes sure PRINTERS is
                // present before the recursive ACL reset, and a failure here ends the step as
                // Failed before icacls runs.
                Directory.CreateDirectory(printersFolder);
            }
            catch (Exception ex)
            {
                return (StepState.Failed, "无法创建后台打印目录：" + ex.Message);
            }

            // icacls grants full control with object and container inheritance to the well-known
            // SIDs for SYSTEM, Administrators and CREATOR OWNER. The SIDs are written as *SID so
            // the command does not depend on localized account names. /T recurses, /C continues
            // past per-file errors, and /Q suppresses success output.
            ProcessResult result = ShellRunner.Run(
                Path.Combine(Environment.SystemDirectory, "icacls.exe"),
                $"\"{spoolFolder}\" /grant \"*S-1-5-18:(OI)(CI)F\" \"*S-1-5-32-544:(OI)(CI)F\" \"*S-1-3-0:(OI)(CI)F\" /T /C /Q",
                timeoutMilliseconds: 90000,
                capture: true);

            // Only exit code 0 is Success. Any other code is a Warning, not a Failed step.
            if (result.ExitCode == 0)
            {
                return (StepState.Success, "已为 SYSTEM、Administrators、CREATOR OWNER 重设打印后台目录权限");
            }

            // Stderr comes first, so its first non-empty line wins over stdout. FirstLine caps the
            // detail at 120 characters.
            string detail = FirstLine(result.StdErr + " " + result.StdOut);
            return (StepState.Warning, $"重设权限返回代码 {result.ExitCode}" + (detail.Length > 0 ? "：" + detail : string.Empty));
        }

        private static (StepState State, string Message) SetAutoStart()
        {
            // The message from SpoolerService is reported unchanged in both outcomes; only the
            // state differs.
            if (!SpoolerService.TrySetAutomatic(out string message))
            {
                return (StepState.Warning, message);
            }

            return (StepState.Success, message);
        }

        private static (StepState State, string Message) StartSpooler()
        {
            // Mirrors StopSpooler: a missing service gives Failed, an already-running service
            // gives Success, and a refused start gives Failed. A start that is not confirmed
            // within 25 s gives Warning.
            SpoolerStatus status = SpoolerService.GetStatus();
            if (!status.Exists)
            {
                return (StepState.Failed, "系统中没有 Print Spooler 服务");
            }

            if (status.Running)
            {
                return (StepState.Success, "打印服务已在运行");
            }

            if (!SpoolerService.TryStart(out string message))
            {
                return (StepState.Failed, message);
            }

            if (!SpoolerService.WaitForState(true, 25000, out message))
            {
                return (StepState.Warning, message);
            }

            return (StepState.Success, "打印服务已启动");
        }

        private static (StepState State, string Message) CheckRpc()
        {
            // The same status helper is reused with the RPC service name, so "Exists" and
            // "Running" mean the same as for the spooler.
            SpoolerStatus rpc = SpoolerService.GetStatus("RpcSs");
            if (!rpc.Exists)
            {
                return (StepState.Warning, "未找到 RpcSs 服务");
            }

            if (rpc.Running)
            {
                return (StepState.Success, "RPC 服务运行中");
            }

            // 打印服务依赖 RPC，RPC 未运行通常意味着系统刚异常过，主动尝试启动一次。
            if (SpoolerService.TryStart("RpcSs", out string message))
            {
                // Even an accepted start command is a Warning, because nothing here waits to
                // confirm that RPC is actually running.
                return (StepState.Warning, "RPC 服务未运行，已发送启动命令");
            }

            return (StepState.Warning, "RPC 服务未运行：" + message);
        }

        private static (StepState State, string Message) ClearOffline()
        {
            // Only printers reporting IsOffline are touched. Each one either adds to cleared or
            // adds its name and the failure reason to failed.
            IReadOnlyList<PrinterInfo> printers = PrinterApi.GetPrinters();
            int cleared = 0;
            var failed = new List<string>();
            foreach (PrinterInfo printer in printers.Where(printer => printer.IsOffline))
            {
                if (PrinterApi.ClearWorkOffline(printer.Name, out string reason))
                {
                    cleared++;
                }
                else
                {
                    failed.Add(printer.Name + "（" + reason + "）");
                }
            }

            // Zero in both lists means no printer was offline.
            if (cleared == 0 && failed.Count == 0)
            {
                return (StepState.Success, "所有打印机都不在脱机状态");
            }

            if (failed.Count == 0)
            {
                return (StepState.Success, $"已清除 {cleared} 台打印机的脱机状态");
            }

            // Only the first three failures are named, while the count covers all of them. For
            // example, 5 failures list three names after "失败 5 台".
            return (StepState.Warning, $"已清除 {cleared} 台，失败 {failed.Count} 台：" + string.Join("、", failed.Take(3)));
        }

        private static (StepState State, string Message) ValidateDefaultPrinter()
        {
            // With no printers installed there is nothing to validate or choose, so the step stops
            // with a Warning.
            IReadOnlyList<PrinterInfo> printers = PrinterApi.GetPrinters();
            if (printers.Count == 0)
            {
                return (StepState.Warning, "系统中没有已安装的打印机");
            }

            // 打印服务刚重启时默认打印机需要一会儿才回填，这里轮询几次，避免误判为“未设置”。
            string defaultPrinter = PrinterApi.GetDefaultPrinterName();
            // Up to three retries, 600 ms apart, add at most about 1.8 s before the step concludes
            // that no default is set.
            for (int attempt = 0; attempt < 3 && string.IsNullOrWhiteSpace(defaultPrinter); attempt++)
            {
                Thread.Sleep(600);
                defaultPrinter = PrinterApi.GetDefaultPrinterName();
            }

            if (!string.IsNullOrWhiteSpace(defaultPrinter))
            {
                // Names are compared case-insensitively. A default whose name is not in the
                // installed list is reported as stale and is not replaced.
                PrinterInfo current = printers.FirstOrDefault(printer => string.Equals(printer.Name, defaultPrinter, StringComparison.OrdinalIgnoreCase));
                return current == null
                    ? (StepState.Warning, "默认打印机已失效：" + defaultPrinter + "，请在“打印机管理”中重新设置")
                    : (StepState.Success, "默认打印机正常：" + defaultPrinter);
            }

            // 系统报告为空时不要立刻给普通打印机硬设默认：用户注册表里通常仍保存着原默认打印机，
            // 此时提示用户重试即可，避免误改成错误的打印机。
            string userSaved = ReadUserDefaultPrinter();
            // When the per-user registry still names a printer, the step returns Warning and
            // changes nothing.
            if (!string.IsNullOrWhiteSpace(userSaved))
            {
                return (StepState.Warning, "系统报告的默认打印机为空（打印服务可能刚重启），当前用户设置为：" + userSaved + "，未自动修改");
            }

            // 系统没有默认打印机时，把第一台本机物理打印机设为默认（排除虚拟打印机）。
            PrinterInfo candidate = printers.FirstOrDefault(printer => printer.IsLocal &&
                !printer.Name.Contains("XPS", StringComparison.OrdinalIgnoreCase) &&
                !printer.Name.Contains("PDF", StringComparison.OrdinalIgnoreCase) &&
                !printer.Name.Contains("Fax", StringComparison.OrdinalIgnoreCase)) ?? printers[0];

            // The candidate is the first local printer whose name does not contain XPS, PDF or
            // Fax, compared case-insensitively. If there is none, it is simply the first printer
            // listed. A failed set gives Warning, not Failed.
            if (!PrinterApi.SetDefaultPrinter(candidate.Name))
            {
                return (StepState.Warning, "设置默认打印机失败，请到“打印机管理”中手动设置");
            }

            return (StepState.Success, "未设置默认打印机，已设为：" + candidate.Name);
        }

        /// <summary>
        /// Takes the text before the first comma of the per-user Device value, so "A,B,C" yields
        /// "A". A value with no comma, or one starting with a comma, is returned whole after
        /// trimming. A missing key, a blank value or any exception yields null.
        /// </summary>
        private static string ReadUserDefaultPrinter()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows"))
                {
                    string value = key?.GetValue("Device") as string;
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return null;
                    }

                    int separator = value.IndexOf(',');
                    return (separator > 0 ? value.Substring(0, separator) : value).Trim();
                }
            }
            catch
            {
                return null;
            }
        }

        private static (StepState State, string Message) CheckPortUsage(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This step is a report only. It is Success whether or not the ports are taken.
            IReadOnlyList<PortListener> listeners = NetworkProbe.GetTcpListeners(9100, 631, 515);
            if (listeners.Count == 0)
            {
                return (StepState.Success, "本机 9100 / 631 / 515 端口未被其他程序监听");
            }

            // 同一端口可能既监听 IPv4 又监听 IPv6，按端口号归并后分开报告。
            IEnumerable<string> lines = listeners
                .GroupBy(listener => listener.Port)
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    // Listeners on one port are joined with "/" and are not de-duplicated. For
                    // example, spoolsv with id 1234 on IPv4 and IPv6 of port 9100 gives "9100 被
                    // spoolsv(1234) 打印服务/spoolsv(1234) 打印服务 监听".
                    string processes = string.Join("/", group.Select(listener =>
                        listener.ProcessName.Equals("spoolsv", StringComparison.OrdinalIgnoreCase)
                            ? $"{listener.ProcessName}({listener.ProcessId}) 打印服务"
                            : $"{listener.ProcessName}({listener.ProcessId})"));
                    return $"{group.Key} 被 {processes} 监听";
                });
            return (StepState.Success, string.Join("；", lines));
        }

        private static (StepState State, string Message) CheckDeadPorts(CancellationToken cancellationToken)
        {
            // Only TCP/IP ports with a non-empty address are probed, and only the first 12 of
            // them. That caps the worst case at about 12 × 700 ms, or 8.4 s.
            PrinterPortInfo[] ports = PrinterApi.GetPorts().Where(port => port.IsTcpIp && port.Address.Length > 0).Take(12).ToArray();
            if (ports.Length == 0)
            {
                return (StepState.Success, "没有需要检测的 TCP/IP 打印端口");
            }

            var dead = new List<string>();
            foreach (PrinterPortInfo port in ports)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A port number of zero or less falls back to 9100.
                int number = port.PortNumber > 0 ? port.PortNumber : 9100;
                // The asynchronous probe is blocked on because Run is synchronous. The token is
                // passed along so a cancel can end a pending probe. A false result marks the port
                // as unreachable.
                if (!NetworkProbe.TcpAsync(port.Address, number, 700, cancellationToken).GetAwaiter().GetResult())
                {
                    dead.Add($"{port.Name}（{port.Address}:{number}）");
                }
            }

            if (dead.Count == 0)
            {
                return (StepState.Success, $"已检测 {ports.Length} 个 TCP/IP 端口，地址均可连接");
            }

            // At most five dead ports are named, and a larger total is appended. For example, 7
            // dead ports list five names followed by " 等 7 个".
            return (StepState.Warning,
                "以下端口地址无法连接：" + string.Join("、", dead.Take(5)) + (dead.Count > 5 ? $" 等 {dead.Count} 个" : string.Empty) +
                "。可在“打印服务器属性”中修改或删除。");
        }

        /// <summary>
        /// 共享打印机“连不上/看不见”最常见的原因：Server（共享服务）或 Workstation（客户端）没运行。
        /// </summary>
        private static (StepState State, string Message) FixShareServices()
        {
            // Three things count as failures: a missing service, a failed startup-type change
            // (which adds no note) and a failed start. Any failure turns the step into a Warning.
            var notes = new List<string>();
            int failures = 0;
            foreach ((string service, string label) in new[] { ("LanmanServer", "Server（共享服务）"), ("LanmanWorkstation", "Workstation（共享客户端）") })
            {
                SpoolerStatus status = SpoolerService.GetStatus(service);
                if (!status.Exists)
                {
                    notes.Add(label + " 未安装");
                    failures++;
                    continue;
                }

                if (!SpoolerService.TrySetAutomatic(service, out _))
                {
                    failures++;
                }

                // A running service is left as it is. A start is attempted only when the service
                // is stopped, and nothing waits to confirm it.
                if (status.Running)
                {
                    notes.Add(label + " 运行中");
                    continue;
                }

                if (SpoolerService.TryStart(service, out string message))
                {
                    notes.Add(label + " 已启动");
                }
                else
                {
                    failures++;
                    notes.Add(label + " 启动失败：" + message);
                }
            }

            return (failures == 0 ? StepState.Success : StepState.Warning, string.Join("；", notes));
        }

        /// <summary>
        /// 网络发现服务：关闭后打印机在“网络”里不可见、别的电脑连接时报找不到。
        /// </summary>
        private static (StepState State, string Message) FixShareDiscovery()
        {
            // Unlike FixShareServices, a missing service or a failed startup-type change does not
            // count as a failure here. Only a failed start makes the step a Warning.
            var notes = new List<string>();
            int failures = 0;
            foreach ((string service, string label) in new[]
            {
                ("FDResPub", "功能发现资源发布"),
                ("SSDPSRV", "SSDP 发现"),
                ("upnphost", "UPnP 主机"),
            })
            {
                SpoolerStatus status = SpoolerService.GetStatus(service);
                if (!status.Exists)
                {
                    notes.Add(label + " 未安装");
                    continue;
                }

                // The result is discarded; the service's run state alone decides the note.
                SpoolerService.TrySetAutomatic(service, out _);

                if (status.Running)
                {
                    notes.Add(label + " 运行中");
                }
                else if (SpoolerService.TryStart(service, out _))
                {
                    notes.Add(label + " 已启动");
                }
                else
                {
                    failures++;
                    notes.Add(label + " 启动失败");
                }
            }

            return (failures == 0 ? StepState.Success : StepState.Warning, string.Join("；", notes));
        }

        /// <summary>
        /// 防火墙：启用自带的“文件和打印机共享/网络发现”规则组，并放行 445（SMB）、137/138、139 端口。
        /// netsh 调用失败时忽略，不中断流程。
        /// </summary>
        private static (StepState State, string Message) FixShareFirewall()
        {
            // This step always returns Success. Exceptions from each netsh call are swallowed, so
            // one failing call never stops the others.
            var notes = new List<string>();

            // 规则组名称随系统语言变化，逐一尝试。
            foreach (string group in new[] { "文件和打印机共享", "网络发现", "File and Printer Sharing", "Network Discovery" })
            {
                try
                {
                    // Both localized and English group names are tried. The exit code is not read,
                    // so a name that matches nothing on this system has no effect on the result.
                    ShellRunner.Run("netsh", $"advfirewall firewall set rule group=\"{group}\" new enable=Yes", timeoutMilliseconds: 20000, capture: true);
                }
                catch
                {
                }
            }

            // This note is added regardless of how the group calls above turned out.
            notes.Add("已启用共享与发现规则组");

            (string Name, string Protocol, string Ports)[] manualRules =
            {
                ("打印机工具箱-SMB-TCP", "TCP", "445,139"),
                ("打印机工具箱-NetBIOS-UDP", "UDP", "137,138"),
            };

            // added counts only the add-rule calls that returned exit code 0. A call that threw or
            // returned nonzero counts as not added.
            int added = 0;
            foreach ((string name, string protocol, string ports) in manualRules)
            {
                try
                {
                    ProcessResult result = ShellRunner.Run("netsh",
                        $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={protocol} localport={ports} profile=any",
                        timeoutMilliseconds: 20000, capture: true);
                    if (result.ExitCode == 0)
                    {
                        added++;
                    }
                }
                catch
                {
                }
            }

            if (added > 0)
            {
                notes.Add($"新增 {added} 条放行规则（445/139/137/138）");
            }
            else
            {
                // Reached when neither add-rule call returned 0. The step still reports Success.
                notes.Add("共享端口规则已存在或由规则组覆盖");
            }

            return (StepState.Success, string.Join("；", notes));
        }

        /// <summary>
        /// 允许来宾/匿名访问：把常见的“受密码保护共享”开关关掉。
        /// 这是注册表调整，安全性略降，需用户知情（设计上已标记为关闭状态）。
        /// </summary>
        private static (StepState State, string Message) FixShareGuestAccess()
        {
            // Four HKLM values are written through WriteDword, and only those that differ are
            // written and listed. A write failure throws out of this method, so Run marks the step
            // Failed, and the writes made before it stay in place.
            var changed = new List<string>();

            WriteDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters",
                "AllowInsecureGuestAuth", 1, "允许来宾访问", changed);

            WriteDword(@"SYSTEM\CurrentControlSet\Control\Lsa", "LimitBlankPasswordUse", 1, "空密码账户仅限本机登录", changed);
            WriteDword(@"SYSTEM\CurrentControlSet\Control\Lsa", "restrictanonymous", 0, "允许匿名枚举", changed);
            WriteDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "RestrictNullSessAccess", 0, "允许空会话访问共享", changed);

            return changed.Count == 0
                ? (StepState.Success, "来宾/匿名访问设置已是允许状态")
                : (StepState.Success, "已调整：" + string.Join("、", changed) + "（建议修复完成后重启电脑）");
        }

        /// <summary>445（SMB）端口是否被监听；139（NetBIOS）仅作参考。</summary>
        private static (StepState State, string Message) CheckSharePorts(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only listeners on 445 and 139 are fetched. The result depends on 445 alone, while
            // 139 appears only in the status text.
            var listeners = NetworkProbe.GetTcpListeners(445, 139);
            bool smb = listeners.Any(listener => listener.Port == 445);
            bool netbios = listeners.Any(listener => listener.Port == 139);
            string status = $"445（SMB）{(smb ? "正在监听" : "未监听")}；139（NetBIOS）{(netbios ? "正在监听" : "未监听")}";

            if (smb)
            {
                return (StepState.Success, status);
            }

            return (StepState.Warning, status + "。共享打印机需要 445 端口，请确认 Server 服务与防火墙设置。");
        }

        /// <summary>
        /// 启用 SMB1 与 NetBIOS over TCP/IP：老打印机（XP/2003/部分多功能一体机）的共享只支持 SMB1/NetBIOS。
        /// 会把 mrxsmb10 启动类型改为自动启动，但不替用户安装 SMB1 功能；需重启生效。
        /// </summary>
        private static (StepState State, string Message) EnableSmb1Compat()
        {
            // The two WriteDword calls throw on failure, which ends the step as Failed before the
            // NetBIOS pass. The NetBIOS pass catches and logs its own exceptions, keeping the
            // count reached so far.
            var notes = new List<string>();
            WriteDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 1, "SMB1 服务端", notes);
            WriteDword(@"SYSTEM\CurrentControlSet\Services\mrxsmb10", "Start", 2, "SMB1 客户端", notes);

            int netbios = 0;
            try
            {
                using (RegistryKey interfaces = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces"))
                {
                    if (interfaces != null)
                    {
                        // Each subkey under Interfaces is handled on its own. A subkey that cannot
                        // be opened for writing comes back null and is skipped.
                        foreach (string entry in interfaces.GetSubKeyNames())
                        {
                            using (RegistryKey entryKey = interfaces.OpenSubKey(entry, writable: true))
                            {
                                if (entryKey == null)
                                {
                                    continue;
                                }

                                object value = entryKey.GetValue("NetbiosOptions");
                                // Only a value of 2 is changed, to 1. A missing value or any other
                                // value is left untouched. For example, three adapters holding 2,
                                // 0 and no value result in one change.
                                if (value is int option && option == 2)
                                {
                                    entryKey.SetValue("NetbiosOptions", 1, RegistryValueKind.DWord);
                                    netbios++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("设置 NetBIOS 失败：" + ex.Message);
            }

            // Neither registry write nor any adapter change happened, so the step reports that
            // nothing needed changing.
            if (notes.Count == 0 && netbios == 0)
            {
                return (StepState.Success, "SMB1 与 NetBIOS 已是兼容状态（无需修改）");
            }

            // For example, one SMB1 note and two adapters give "已调整：SMB1 服务端，2 个网卡启用 NetBIOS".
            // With adapter changes only, the prefix is just "已调整".
            string message = notes.Count > 0 ? "已调整：" + string.Join("、", notes) : "已调整";
            if (netbios > 0)
            {
                message += $"，{netbios} 个网卡启用 NetBIOS";
            }

            return (StepState.Success, message + "；重启电脑后生效（老打印机共享建议重启后再试）");
        }

        /// <summary>
        /// 放宽 SMB 签名要求：Win11 客户端连接不支持签名的旧打印机共享时常见的扩展错误。
        /// </summary>
        private static (StepState State, string Message) RelaxSmbSigning()
        {
            // RequireSecuritySignature is set to 0 on both the client and the server side. Values
            // already at 0 are skipped and do not appear in the notes.
            var notes = new List<string>();
            WriteDword(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "RequireSecuritySignature", 0, "客户端不再强制签名", notes);
            WriteDword(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "RequireSecuritySignature", 0, "服务端不再强制签名", notes);

            if (notes.Count == 0)
            {
                return (StepState.Success, "SMB 签名未强制要求，已是兼容状态");
            }

            return (StepState.Success, "已调整：" + string.Join("、", notes) + "；重启或重启 Server 服务后生效");
        }

        /// <summary>
        /// 0x00000709：把 LegacyDefaultPrinterMode 设为 1（传统模式），关闭“让 Windows 管理默认打印机”，
        /// 并报告当前用户的默认打印机。
        /// </summary>
        private static (StepState State, string Message) FixDefaultPrinter709()
        {
            // The key is opened through CreateSubKey, which creates it if it is missing.
            // Exceptions are logged and not rethrown, so this step is still Success.
            var notes = new List<string>();

            // 1) 关闭“让 Windows 管理默认打印机”
            string saved = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows"))
                {
                    object legacy = key.GetValue("LegacyDefaultPrinterMode");
                    // Anything other than an int 1 is overwritten, including a missing value or
                    // one of another type.
                    if (!(legacy is int current && current == 1))
                    {
                        key.SetValue("LegacyDefaultPrinterMode", 1, RegistryValueKind.DWord);
                        notes.Add("关闭“让 Windows 管理默认打印机”");
                    }

                    // 2) 读取用户保存的默认打印机
                    string device = key.GetValue("Device") as string ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(device))
                    {
                        // Uses the same parsing as ReadUserDefaultPrinter: the text before the
                        // first comma, trimmed, or the whole value when there is no usable comma.
                        int separator = device.IndexOf(',');
                        saved = (separator > 0 ? device.Substring(0, separator) : device).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("设置默认打印机策略失败：" + ex.Message);
            }

            // Falls back to the printer flagged as default when the registry was unreadable or
            // Device was blank.
            if (saved == null)
            {
                saved = PrinterApi.GetPrinters().FirstOrDefault(printer => printer.IsDefault)?.Name;
            }

            // A missing default is only mentioned in the message. The step does not set one and
            // points the user to the default-printer step instead.
            string detail = string.IsNullOrWhiteSpace(saved) ? "；当前没有默认打印机，请用“校验默认打印机”项设置" : "；当前默认打印机：" + saved;
            return notes.Count == 0
                ? (StepState.Success, "默认打印机管理已是传统模式（推荐）" + detail)
                : (StepState.Success, "已调整：" + string.Join("、", notes) + detail);
        }

        /// <summary>写入 DWORD 并记录变更明细；读到相同值时完全跳过，保证幂等；写入失败时抛出，由所在步骤报告失败。</summary>
        private static void WriteDword(string subKey, string valueName, int value, string label, List<string> changed)
        {
            // CreateSubKey creates any missing part of the key path under HKLM. The label is added
            // to changed only when a write actually happens, so callers can use an empty list to
            // mean "no change".
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
                {
                    object current = key.GetValue(valueName);
                    // The comparison is by int. A value stored as another type, such as a string
                    // "1", does not match and is rewritten as a DWORD.
                    if (current is int existing && existing == value)
                    {
                        return;
                    }

                    key.SetValue(valueName, value, RegistryValueKind.DWord);
                    changed.Add(label);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"写入注册表 {subKey}\\{valueName} 失败：{ex.Message}");
                // The error is rethrown after logging, so the calling step stops and Run reports
                // it as Failed.
                throw;
            }
        }

        /// <summary>
        /// Splits on '\n', and Trim also removes a trailing '\r'. Returns the first non-empty line,
        /// cut to 120 characters, or an empty string if every line is blank. For example, "
        /// \r\nAccess denied.\r\n" gives "Access denied.".
        /// </summary>
        private static string FirstLine(string text)
        {
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.Length > 0)
                {
                    return trimmed.Length > 120 ? trimmed.Substring(0, 120) : trimmed;
                }
            }

            return string.Empty;
        }
    }
}
