/*
 * Exercises the printer-adding services: the UNC path helpers, connecting a shared printer,
 * creating a TCP/IP port and printer, installing from an INF, and scanning addresses for printing
 * ports. Tests that read or change printers first call Host.Reset, which rebuilds the host folder
 * from the template. Network tests open loopback listeners through Listen. Its Stopper stops the
 * listener when the using block ends, so a port answers only inside that block. Discovery results
 * arrive through Collector, which stores them in a ConcurrentBag that accepts adds from any
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrinterToolbox.Services;
using Xunit;

namespace PrinterToolbox.Tests
{
    public class AddPrinterTests
    {
        [Fact]
        public void UncRules()
        {
            // NormalizeUncPath is expected to trim spaces, turn forward slashes into backslashes
            // and give the result exactly two leading backslashes, whether the input had none or
            // one; null yields an empty string.
            Assert.Equal(@"\\srv\hp", PrinterInstaller.NormalizeUncPath(" srv/hp "));
            Assert.Equal(@"\\srv\hp", PrinterInstaller.NormalizeUncPath(@"\srv\hp"));
            Assert.Equal(string.Empty, PrinterInstaller.NormalizeUncPath(null));

            // A valid path needs a non-empty host and a non-empty share after the double
            // backslash, and a trailing backslash is accepted. A host alone, an empty host
            // ("\\\hp") or a missing prefix is rejected.
            Assert.True(PrinterInstaller.IsValidUncPath(@"\\a\b\"));
            Assert.False(PrinterInstaller.IsValidUncPath(@"\\srv"));
            Assert.False(PrinterInstaller.IsValidUncPath(@"\\\hp"));
            Assert.False(PrinterInstaller.IsValidUncPath(@"srv\hp"));

            // GetUncHost returns the text between the prefix and the next backslash, or the whole
            // remainder when there is none; without the double-backslash prefix it returns empty.
            Assert.Equal("srv", PrinterInstaller.GetUncHost(@"\\srv\hp"));
            Assert.Equal("srv", PrinterInstaller.GetUncHost(@"\\srv"));
            Assert.Equal(string.Empty, PrinterInstaller.GetUncHost(@"srv\hp"));

            // BuildUncPath strips surrounding spaces and slashes of either kind from both parts,
            // so " \\srv " and "/hp/" give \\srv\hp. A blank share gives an empty string, not a
            // host-only path.
            Assert.Equal(@"\\srv\hp", PrinterInstaller.BuildUncPath(@" \\srv ", "/hp/"));
            Assert.Equal(string.Empty, PrinterInstaller.BuildUncPath("srv", " "));
        }

        [Fact]
        public async Task AddNetworkPrinterConnectsAListedShare()
        {
            // Reset restores the template printers, so printers added by earlier tests do not
            // change the names and counts asserted here.
            Host.Reset();
            // Connecting a share first checks that TCP port 445 on the host answers, as the next
            // test shows, so a loopback listener on 445 plays the file server for this block.
            using (Listen("127.0.0.1", 445))
            {
                InstallResult result = await PrinterInstaller.AddNetworkPrinterAsync("127.0.0.1/HP1108", CancellationToken.None);

                Assert.Equal(new InstallResult(true, @"共享打印机已添加：\\127.0.0.1\HP1108"), result);
                Assert.False(PrinterApi.GetPrinters().Single(printer => printer.Name == @"\\127.0.0.1\HP1108").IsLocal);
            }
        }

        [Fact]
        public async Task AddNetworkPrinterRefusesABadPathAndAHostWithout445()
        {
            Host.Reset();

            // A host without a share fails the format check. The second path is well formed, but
            // nothing listens on 445, so it fails with the port message instead.
            Assert.Equal(@"共享打印机地址格式应为 \\计算机名\共享名", (await PrinterInstaller.AddNetworkPrinterAsync(@"\\127.0.0.1", CancellationToken.None)).Message);
            InstallResult result = await PrinterInstaller.AddNetworkPrinterAsync(@"\\127.0.0.1\HP1108", CancellationToken.None);
            Assert.False(result.Success);
            Assert.StartsWith("无法连接 127.0.0.1 的 445 端口", result.Message);
        }

        [Fact]
        public async Task AddNetworkPrinterReportsAShareTheServerDoesNotHave()
        {
            Host.Reset();
            using (Listen("127.0.0.1", 445))
            {
                // The port check passes here, so the failure comes later. The message says the
                // system command ran but no new printer was detected, and the count stays at the
                // template's four printers.
                InstallResult result = await PrinterInstaller.AddNetworkPrinterAsync(@"\\127.0.0.1\NoSuchShare", CancellationToken.None);

                Assert.False(result.Success);
                Assert.StartsWith("系统命令已执行，但没有检测到新打印机", result.Message);
                Assert.Equal(4, PrinterApi.GetPrinters().Count);
            }
        }

        [Fact]
        public async Task AddTcpIpPrinterCreatesThePortAndThePrinter()
        {
            Host.Reset();

            // Unlike the share path, this needs no listener. The port is named IP_ plus the
            // address and is recorded as a RAW port on 9100.
            InstallResult result = await PrinterInstaller.AddTcpIpPrinterAsync("127.0.0.1", 9100, "Canon LBP2900", "网络打印机 127.0.0.1", CancellationToken.None);

            Assert.Equal(new InstallResult(true, "打印机已添加：网络打印机 127.0.0.1"), result);
            Assert.Contains(new PrinterPortInfo("IP_127.0.0.1", true, "127.0.0.1", 9100, "RAW"), PrinterApi.GetPorts());
            Assert.Equal("IP_127.0.0.1", PrinterApi.GetPrinters().Single(printer => printer.Name == "网络打印机 127.0.0.1").PortName);
        }

        [Fact]
        public async Task AddTcpIpPrinterRefusesBadInput()
        {
            Host.Reset();

            Assert.Equal("请输入正确的打印机 IP 地址", (await PrinterInstaller.AddTcpIpPrinterAsync("300.1.1.1", 9100, "Canon LBP2900", "P", CancellationToken.None)).Message);
            Assert.Equal("系统中找不到驱动“No Such Driver”，请在“驱动下载”页安装后再试",
                (await PrinterInstaller.AddTcpIpPrinterAsync("127.0.0.1", 9100, "No Such Driver", "P", CancellationToken.None)).Message);
            Assert.Equal("打印机名称和驱动名称不能包含双引号",
                (await PrinterInstaller.AddTcpIpPrinterAsync("127.0.0.1", 9100, "Canon LBP2900", "P\"1", CancellationToken.None)).Message);
            Assert.DoesNotContain(PrinterApi.GetPorts(), port => port.Name == "IP_127.0.0.1");
        }

        [Fact]
        public async Task AddPrinterFromInfInstallsTheModel()
        {
            Host.Reset();
            // The sample INF sits in a "sample" folder beside the template folder that
            // PTB_TEMPLATE names.
            string inf = Path.Combine(Environment.GetEnvironmentVariable("PTB_TEMPLATE"), "..", "sample", "Brother_HL-2260D.inf");

            // A path that does not exist fails. With empty name and port arguments, the later
            // assertions show the printer takes the model name from the INF and the USB001 port.
            Assert.False((await PrinterInstaller.AddPrinterFromInfAsync(inf + ".missing", "", "", CancellationToken.None)).Success);
            Assert.True((await PrinterInstaller.AddPrinterFromInfAsync(inf, "", "", CancellationToken.None)).Success);

            PrinterInfo printer = PrinterApi.GetPrinters().Single(p => p.Name == "Brother HL-2260D");
            Assert.Equal(("Brother HL-2260D", "USB001"), (printer.DriverName, printer.PortName));
            Assert.Contains(PrinterApi.GetDrivers(), driver => driver.Name == "Brother HL-2260D");
        }

        [Fact]
        public async Task DiscoverFindsPrintingPortsButNotAHostWithOnly445()
        {
            var found = new Collector();
            using (Listen("127.0.0.1", 9100))
            using (Listen("127.0.0.2", 445))
            {
                await NetworkProbe.DiscoverAsync("127.0.0.", found, 48, CancellationToken.None);
            }

            DiscoveredDevice device = Assert.Single(found.Devices);
            Assert.Equal(("127.0.0.1", "9100"), (device.Address, device.PortsText));
        }

        [Fact]
        public async Task TcpAsyncTellsAnOpenPortFromAClosedOne()
        {
            using (Listen("127.0.0.1", 9100))
            {
                Assert.True(await NetworkProbe.TcpAsync("127.0.0.1", 9100, 1000, CancellationToken.None));
                // Nothing listens on 9101, so the loopback connection is refused and the call
                // returns false rather than throwing.
                Assert.False(await NetworkProbe.TcpAsync("127.0.0.1", 9101, 1000, CancellationToken.None));
            }
        }

        /// <summary>
        /// Start throws if the address and port are already bound, so tests using the same port
        /// must not overlap; the assembly-wide DisableTestParallelization setting keeps tests
        /// serial.
        /// </summary>
        private static IDisposable Listen(string address, int port)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            return new Stopper(listener);
        }

        /// <summary>
        /// Wraps the listener as an IDisposable, so a using block stops it even when an assertion
        /// inside throws.
        /// </summary>
        private sealed class Stopper : IDisposable
        {
            private readonly TcpListener _listener;

            public Stopper(TcpListener listener) => _listener = listener;

            public void Dispose() => _listener.Stop();
        }

        private sealed class Collector : IProgress<DiscoveredDevice>
        {
            public ConcurrentBag<DiscoveredDevice> Devices { get; } = new ConcurrentBag<DiscoveredDevice>();

            public void Report(DiscoveredDevice value) => Devices.Add(value);
        }
    }
}
