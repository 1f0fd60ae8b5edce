/*
 * Runs repair steps by ID through RepairService.Run and checks the state and message each step
 * reports, along with SpoolerService's status, waiting and queue clearing. Run collects every
 * callback into a list. Each step reports twice, first Running and then its outcome, so step
 * results sit at indexes 1, 3, 5 and so on. SetState rewrites a service's state in services.tsv,
 * which puts the spooler into stopped or pending states that GetStatus and the steps then see.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using PrinterToolbox.Services;
using Xunit;

namespace PrinterToolbox.Tests
{
    public class RepairTests
    {
        [Fact]
        public void StopCleanStartReportsEachStepAndEmptiesTheSpoolFolder()
        {
            Host.Reset();
            (int count, long bytes) = SpoolerService.GetQueueFiles();
            Assert.True(count > 0);

            List<(StepState State, string Message)> reports = Run("stop", "clean", "start");

            Assert.Equal(new[] { StepState.Running, StepState.Success, StepState.Running, StepState.Success, StepState.Running, StepState.Success },
                reports.Select(report => report.State).ToArray());
            Assert.Equal("打印服务已停止", reports[1].Message);
            // FormatSize turns the byte total into the size text the message shows.
            Assert.Equal($"已清理 {count} 个文件，释放 {RepairService.FormatSize(bytes)}", reports[3].Message);
            Assert.Equal("打印服务已启动", reports[5].Message);
            Assert.Empty(Directory.GetFiles(Host.Path(Path.Combine("spool", "PRINTERS"))));
        }

        [Fact]
        public void StoppedSpoolerFailsThePrinterSteps()
        {
            Host.Reset();
            SetState("Spooler", 1);

            // With the spooler stopped, stop succeeds as already stopped (index 1), jobs finds
            // nothing stuck (3), default warns that there are no printers (7), and deadports fails
            // with error 1722 (9). The offline result at index 5 is not checked.
            List<(StepState State, string Message)> reports = Run("stop", "jobs", "offline", "default", "deadports");

            Assert.Equal((StepState.Success, "打印服务当前已停止"), reports[1]);
            Assert.Equal((StepState.Success, "没有卡住的打印任务"), reports[3]);
            Assert.Equal((StepState.Warning, "系统中没有已安装的打印机"), reports[7]);
            Assert.Equal((StepState.Failed, new Win32Exception(1722).Message), reports[9]);
        }

        [Fact]
        public void StatusReadsRunningStoppedPendingAndUnknownServices()
        {
            Host.Reset();
            // SpoolerStatus holds whether the service exists, whether it runs, the state text and
            // the start mode text.
            Assert.Equal(new SpoolerStatus(true, true, "正在运行", "自动"), SpoolerService.GetStatus());
            Assert.Equal(new SpoolerStatus(true, false, "已停止", "手动"), SpoolerService.GetStatus("LanmanWorkstation"));
            Assert.Equal("禁用", SpoolerService.GetStatus("SSDPSRV").StartModeText);
            Assert.False(SpoolerService.GetStatus("NoSuchService").Exists);

            // The stuck-spooler step acts only on the two pending states.
            foreach ((int state, string text) in new[] { (2, "正在启动"), (3, "正在停止") })
            {
                SetState("Spooler", state);
                // A pending service is reported as existing but not running.
                Assert.Equal(new SpoolerStatus(true, false, text, "自动"), SpoolerService.GetStatus());
                Assert.Equal(StepState.Warning, Run("stuck")[1].State);
            }
        }

        [Fact]
        public void WaitForStateTimesOutNamingTheCurrentState()
        {
            Host.Reset();
            SetState("Spooler", 2);

            // The 500 ms limit appears as 0.5 seconds in the message, followed by the state at
            // timeout. The service stays start-pending, so the wait cannot succeed.
            Assert.False(SpoolerService.WaitForState(true, 500, out string message));
            Assert.Equal("等待打印服务启动超时（0.5 秒），当前状态：正在启动", message);
        }

        [Fact]
        public void ClearPrintQueueDeletesSpoolFilesAndRestartsTheSpooler()
        {
            Host.Reset();
            Assert.True(PrinterApi.GetPrinters().Sum(printer => printer.JobCount) > 0);
            int count = SpoolerService.GetQueueFiles().count;

            ClearQueueResult result = SpoolerService.ClearPrintQueue();

            // Code 0 with this message means the spool files were deleted and the spooler
            // restarted; job counts then drop to zero.
            Assert.Equal(new ClearQueueResult(0, $"已清除 {count} 个后台打印文件，打印服务已重新启动"), result);
            Assert.True(SpoolerService.GetStatus().Running);
            Assert.Equal(0, PrinterApi.GetPrinters().Sum(printer => printer.JobCount));
        }

        [Fact]
        public void PortUsageNamesTheListeningProcess()
        {
            var listener = new TcpListener(IPAddress.Loopback, 9100);
            listener.Start();
            try
            {
                Process self = Process.GetCurrentProcess();
                // The ports step names the process listening on 9100 by name and ID, which here is
                // the test process itself.
                Assert.Equal((StepState.Success, $"9100 被 {self.ProcessName}({self.Id}) 监听"), Run("ports")[1]);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DeadPortsListsOnlyAddressesWithoutAListener()
        {
            Host.Reset();
            Assert.Equal((StepState.Warning, "以下端口地址无法连接：IP_127.0.0.9（127.0.0.9:9100）。可在“打印服务器属性”中修改或删除。"), Run("deadports")[1]);

            var listener = new TcpListener(IPAddress.Parse("127.0.0.9"), 9100);
            listener.Start();
            try
            {
                Assert.Equal((StepState.Success, "已检测 1 个 TCP/IP 端口，地址均可连接"), Run("deadports")[1]);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void GuestAccessKeepsTheBlankPasswordLimitAndFailsWhenTheRegistryCannotBeWritten()
        {
            Host.Reset();
            // The guest-access step succeeds and leaves LimitBlankPasswordUse at 1.
            Assert.Equal(StepState.Success, Run("share_guest")[1].State);
            using (RegistryKey lsa = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa"))
            {
                Assert.Equal(1, lsa.GetValue("LimitBlankPasswordUse"));
            }

            // A file where the key's folder would be makes the stand-in registry refuse the write.
            Host.Reset();
            File.WriteAllText(Host.Path(Path.Combine("registry", "LocalMachine", "system", "currentcontrolset", "control", "lsa")), string.Empty);
            Assert.Equal(StepState.Failed, Run("share_guest")[1].State);
        }

        private static List<(StepState State, string Message)> Run(params string[] ids)
        {
            var reports = new List<(StepState, string)>();
            // Single makes an unknown or duplicated step ID throw. The callback's index and
            // elapsed time are ignored.
            RepairService.Run(ids.Select(id => RepairService.Definitions.Single(step => step.Id == id)).ToList(),
                (index, state, message, elapsed) => reports.Add((state, message)), CancellationToken.None);
            return reports;
        }

        private static void SetState(string service, int state)
        {
            string path = Host.Path("services.tsv");
            // Only lines starting with the service name and a tab change: the state becomes the
            // second column, and everything from the last tab on is kept, so "Spooler\t4\tX"
            // becomes "Spooler\t2\tX".
            File.WriteAllLines(path, File.ReadAllLines(path).Select(line =>
                line.StartsWith(service + "\t") ? service + "\t" + state + line.Substring(line.LastIndexOf('\t')) : line));
        }
    }
}
