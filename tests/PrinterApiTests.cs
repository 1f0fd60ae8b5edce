/*
 * Checks how PrinterApi reads and changes printers, jobs, drivers and ports against the template's
 * four printers, which Host.Reset restores before each test. Connection is a printer reached over
 * the network and listed under its UNC name. The last test edits services.tsv to stop the spooler
 * and checks how listing, job reading and purging behave then.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using PrinterToolbox.Services;
using Xunit;

namespace PrinterToolbox.Tests
{
    public class PrinterApiTests
    {
        private const string Hp = "HP LaserJet Pro M404dn";
        private const string Canon = "Canon LBP2900";
        private const string Epson = "EPSON L3150 Series";
        private const string Connection = @"\\PRINTSRV\HP1020";

        [Fact]
        public void ListsPrintersWithTheirFlagsJobsAndTheDefault()
        {
            Host.Reset();
            var printers = PrinterApi.GetPrinters().ToDictionary(printer => printer.Name);

            // The expected key order is the order GetPrinters returns the printers in.
            Assert.Equal(new[] { Hp, Canon, Connection, Epson }, printers.Keys);
            Assert.Equal(new[] { Hp }, printers.Values.Where(printer => printer.IsDefault).Select(printer => printer.Name));
            Assert.Equal((true, "Canon2900"), (printers[Canon].IsShared, printers[Canon].ShareName));
            // A network connection is not local, and its connection text is the network label.
            Assert.Equal((false, "网络"), (printers[Connection].IsLocal, printers[Connection].ConnectionText));
            Assert.True(printers[Epson].IsOffline);
            Assert.False(printers[Hp].IsOffline);
            // HP has two queued jobs, IDs 3 and 4 in ascending order, and the ready status text.
            Assert.Equal((2, "就绪"), (printers[Hp].JobCount, printers[Hp].StatusText));

            var jobs = PrinterApi.GetJobs(Hp);
            Assert.Equal(new[] { 3, 4 }, jobs.Select(job => job.Id));
            // Size is in bytes, so 1048576 is 1 MiB.
            Assert.Equal(("采购合同.pdf", "错误", 3, 1048576L), (jobs[1].Document, jobs[1].Status, jobs[1].Pages, jobs[1].Size));
            Assert.Equal(new System.DateTime(2025, 3, 14, 9, 15, 40), jobs[1].Submitted);
        }

        [Fact]
        public void SetDefaultMovesTheDefaultAndRefusesAnUnknownPrinter()
        {
            Host.Reset();

            // Setting a new default clears the flag on the old one, leaving exactly one default
            // printer.
            Assert.True(PrinterApi.SetDefaultPrinter(Canon));
            Assert.Equal(Canon, PrinterApi.GetDefaultPrinterName());
            Assert.Equal(new[] { Canon }, PrinterApi.GetPrinters().Where(printer => printer.IsDefault).Select(printer => printer.Name));
            Assert.False(PrinterApi.SetDefaultPrinter("不存在的打印机"));
        }

        [Fact]
        public void CancelJobAndPurgeRemoveJobsWithTheirSpoolFiles()
        {
            Host.Reset();

            // Cancelling job 4 also deletes its spool file 00004.SPL. An ID that is not queued
            // returns false.
            Assert.True(PrinterApi.CancelJob(Hp, 4));
            Assert.False(PrinterApi.CancelJob(Hp, 99));
            Assert.Equal(new[] { 3 }, PrinterApi.GetJobs(Hp).Select(job => job.Id));
            Assert.False(File.Exists(Host.Path("spool/PRINTERS/00004.SPL")));

            // Purging empties the queue, and the printer's JobCount drops to zero with it.
            Assert.True(PrinterApi.PurgeJobs(Canon));
            Assert.Empty(PrinterApi.GetJobs(Canon));
            Assert.Equal(0, PrinterApi.GetPrinters().Single(printer => printer.Name == Canon).JobCount);
        }

        [Fact]
        public void DeleteRemovesLocalPrintersAndNetworkConnections()
        {
            Host.Reset();
            var printers = PrinterApi.GetPrinters();

            // Both a network connection and a local printer can be deleted. Deleting HP, the
            // default, leaves no default, so the name becomes empty rather than moving to another
            // printer.
            Assert.True(PrinterApi.DeletePrinter(printers.Single(printer => printer.Name == Connection)));
            Assert.True(PrinterApi.DeletePrinter(printers.Single(printer => printer.Name == Hp)));

            Assert.Equal(new[] { Canon, Epson }, PrinterApi.GetPrinters().Select(printer => printer.Name));
            Assert.Equal(string.Empty, PrinterApi.GetDefaultPrinterName());
            // The info object of a printer already deleted now fails to delete.
            Assert.False(PrinterApi.DeletePrinter(printers.Single(printer => printer.Name == Hp)));
        }

        [Fact]
        public void ClearWorkOfflineBringsThePrinterBackOrGivesTheReason()
        {
            Host.Reset();

            // On success the reason is empty; for an unknown printer the call returns false and
            // the reason holds a message.
            Assert.True(PrinterApi.ClearWorkOffline(Epson, out string reason));
            Assert.Equal(string.Empty, reason);
            Assert.False(PrinterApi.GetPrinters().Single(printer => printer.Name == Epson).IsOffline);

            Assert.False(PrinterApi.ClearWorkOffline("不存在的打印机", out reason));
            Assert.NotEmpty(reason);
        }

        [Fact]
        public void DriversAndPortsWithTheTcpIpAddressFromTheRegistry()
        {
            Host.Reset();

            var drivers = PrinterApi.GetDrivers();
            // The template has five drivers, including the Canon one for Windows x64.
            Assert.Equal(5, drivers.Count);
            Assert.Contains(drivers, driver => driver.Name == Canon && driver.Environment == "Windows x64");

            var ports = PrinterApi.GetPorts().ToDictionary(port => port.Name);
            // TCP/IP ports carry the host, port number and protocol read from the registry. Other
            // ports, such as USB001, get an empty address and port 0.
            Assert.Equal(new PrinterPortInfo("IP_127.0.0.9", true, "127.0.0.9", 9100, "RAW"), ports["IP_127.0.0.9"]);
            Assert.Equal(new PrinterPortInfo("USB001", false, string.Empty, 0, "USB 虚拟打印机端口"), ports["USB001"]);
        }

        [Fact]
        public void StoppedSpoolerListsNoPrintersAndFailsWithTheRpcError()
        {
            Host.Reset();
            // Changing the Spooler line's state from 4 to 1 marks the service stopped, following
            // the Windows service state codes (1 stopped, 4 running).
            File.WriteAllText(Host.Path("services.tsv"), Host.Read("services.tsv").Replace("Spooler\t4", "Spooler\t1"));

            Assert.Empty(PrinterApi.GetPrinters());
            // With the spooler stopped, listing returns empty, reading jobs throws Win32Exception
            // 1722 (RPC server unavailable), and purging returns false.
            Assert.Equal(1722, Assert.Throws<Win32Exception>(() => PrinterApi.GetJobs(Hp)).NativeErrorCode);
            Assert.False(PrinterApi.PurgeJobs(Hp));
        }
    }
}
