/*
 * Lists local and connected printers with their print jobs, and lists drivers and ports, through
 * the Windows spooler API. It also changes printers: it sets the default, purges or cancels jobs,
 * clears the work-offline flag and deletes printers. Every list goes through Enumerate, which
 * sizes a native buffer, lets one spooler call fill it and copies each fixed-size record out with
 * the matching sequential struct. Operations on one printer go through WithPrinter, which opens a
 * handle, runs a single action, closes the handle in a finally block and hands back the Win32
 * error code when something failed. Test page, queue window and properties dialog are passed to
 * printui through ShellRunner. Status bits become Chinese text by scanning ordered flag tables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PrinterToolbox.Services
{
    /// <summary>
    /// 本机打印机、打印任务、驱动与端口，经 winspool.drv 读取和修改。
    /// </summary>
    internal static class PrinterApi
    {
        /// <summary>
        /// EnumPrinters flags; GetPrinters ORs these two so both locally installed printers and
        /// per-user network connections come back in one list.
        /// </summary>
        private const int PrinterEnumLocal = 0x2;
        private const int PrinterEnumConnections = 0x4;
        /// <summary>
        /// Attribute bits read in GetPrinters: shared gives IsShared, network set means not local,
        /// and work-offline feeds the offline flag together with StatusOffline.
        /// </summary>
        private const uint AttributeShared = 0x8;
        private const uint AttributeNetwork = 0x10;
        private const uint AttributeWorkOffline = 0x400;
        /// <summary>
        /// Status bit that also marks a printer offline, so a printer counts as offline when either
        /// the attribute or this status bit is set.
        /// </summary>
        private const uint StatusOffline = 0x80;
        /// <summary>
        /// Command passed to SetPrinter with level 0 and no buffer, which removes every job of the
        /// printer.
        /// </summary>
        private const int PrinterControlPurge = 3;
        /// <summary>
        /// Command passed to SetJob with level 0 and no buffer, which deletes one job.
        /// </summary>
        private const int JobControlDelete = 5;
        /// <summary>
        /// Access rights for OpenPrinter: use access is enough for reading jobs, while purge,
        /// cancel, delete and attribute changes ask for full access.
        /// </summary>
        private const int PrinterAccessUse = 0x8;
        private const int PrinterAllAccess = 0xF000C;
        /// <summary>
        /// Error set by a sized call whose buffer was too small; Enumerate treats it as the cue to
        /// allocate the reported size and call again.
        /// </summary>
        private const int ErrorInsufficientBuffer = 122;
        /// <summary>
        /// Error GetPrinters receives when the spooler does not answer; it is turned into an empty
        /// list instead of an exception.
        /// </summary>
        private const int ErrorRpcServerUnavailable = 1722;
        /// <summary>
        /// Monitor name compared case-insensitively in GetPorts to find ports whose settings live
        /// in the registry.
        /// </summary>
        private const string TcpMonitor = "Standard TCP/IP Port";
        /// <summary>
        /// Ends with a backslash so a port name can be appended directly to form that port's
        /// registry key.
        /// </summary>
        private const string TcpPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";

        /// <summary>
        /// The first flag that is set names the status, so errors win over busy states.
        /// </summary>
        private static readonly (uint Flag, string Text)[] PrinterStatusTexts =
        {
            (0x2, "错误"), (0x8, "卡纸"), (0x10, "缺纸"), (0x80, "脱机"), (0x40000, "缺墨粉"), (0x100000, "需要人工干预"),
            (0x1, "已暂停"), (0x4, "正在删除"), (0x20000, "墨粉不足"), (0x400, "正在打印"), (0x200, "忙")
        };

        /// <summary>
        /// Read with the same first-match rule as the printer table, so error, paper-out and
        /// offline outranks printing or printed; both 0x2 and 0x200 read as 错误. GetJobs uses it
        /// only when the spooler supplies no status string of its own.
        /// </summary>
        private static readonly (uint Flag, string Text)[] JobStatusTexts =
        {
            (0x2, "错误"), (0x200, "错误"), (0x40, "缺纸"), (0x20, "脱机"), (0x400, "需要人工干预"), (0x1, "已暂停"),
            (0x4, "正在删除"), (0x100, "已删除"), (0x10, "正在打印"), (0x8, "正在后台处理"), (0x800, "正在重新启动"),
            (0x80, "已打印"), (0x1000, "已完成")
        };

        /// <summary>
        /// Shape shared by every enumeration lambda: buffer and size go in, and needed bytes and
        /// record count come back, so Enumerate can drive EnumPrinters, EnumJobs,
        /// EnumPrinterDrivers and EnumPorts alike.
        /// </summary>
        private delegate bool EnumCall(IntPtr buffer, int size, out int needed, out int returned);

        /// <summary>
        /// Field order and types must follow the native level-2 printer record exactly, because
        /// Enumerate steps through records by Marshal.SizeOf and ClearWorkOffline writes fields at
        /// Marshal.OffsetOf positions inside the raw buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PrinterInfo2
        {
            public string ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location;
            public IntPtr DevMode;
            public string SepFile, PrintProcessor, Datatype, Parameters;
            public IntPtr SecurityDescriptor;
            /// <summary>
            /// Attributes and Status are bit sets; GetPrinters tests single bits of both and passes
            /// Attributes on unchanged.
            /// </summary>
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
        }

        /// <summary>
        /// Native SYSTEMTIME layout, embedded inline in JobInfo2; ToLocalTime reads a zero Year as
        /// no time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        /// <summary>
        /// Mirrors the native level-2 job record; the string fields are pointers the marshaller
        /// copies while the enumeration buffer is still allocated.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JobInfo2
        {
            public int JobId;
            public string PrinterName, MachineName, UserName, Document, NotifyName, Datatype, PrintProcessor, Parameters, DriverName;
            public IntPtr DevMode;
            /// <summary>
            /// Status text from the spooler, preferred by GetJobs over decoding StatusFlags.
            /// </summary>
            public string Status;
            public IntPtr SecurityDescriptor;
            public uint StatusFlags, Priority, Position, StartTime, UntilTime, TotalPages, Size;
            public SystemTime Submitted;
            public uint Time, PagesPrinted;
        }

        /// <summary>
        /// Level-2 driver record; GetDrivers uses Name, Environment, DriverPath and Version.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DriverInfo2
        {
            public uint Version;
            public string Name, Environment, DriverPath, DataFile, ConfigFile;
        }

        /// <summary>
        /// Level-2 port record; MonitorName decides whether GetPorts reads TCP settings from the
        /// registry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PortInfo2
        {
            public string PortName, MonitorName, Description;
            public uint PortType, Reserved;
        }

        /// <summary>
        /// Only DesiredAccess is ever set, by WithPrinter; the data type and device mode pointers
        /// stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PrinterDefaults
        {
            public IntPtr Datatype, DevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// The spooler imports set SetLastError so Marshal.GetLastWin32Error returns the spooler's
        /// own code right after a failed call.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(int flags, string name, int level, IntPtr buffer, int size, out int needed, out int returned);

        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumJobs(IntPtr printer, int firstJob, int count, int level, IntPtr buffer, int size, out int needed, out int returned);

        [DllImport("winspool.drv", EntryPoint = "EnumPrinterDriversW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinterDrivers(string name, string environment, int level, IntPtr buffer, int size, out int needed, out int returned);

        [DllImport("winspool.drv", EntryPoint = "EnumPortsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPorts(string name, int level, IntPtr buffer, int size, out int needed, out int returned);

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinter(StringBuilder buffer, ref int size);

        /// <summary>
        /// Imported under a different name so the public SetDefaultPrinter wrapper can keep the
        /// plain name.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDefaultPrinterNative(string name);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, ref PrinterDefaults defaults);

        /// <summary>
        /// Imported without SetLastError, and its result is ignored; it only releases the handle.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr printer, int level, IntPtr buffer, int size, out int needed);

        [DllImport("winspool.drv", EntryPoint = "SetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetPrinter(IntPtr printer, int level, IntPtr buffer, int command);

        [DllImport("winspool.drv", EntryPoint = "SetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetJob(IntPtr printer, int jobId, int level, IntPtr buffer, int command);

        /// <summary>
        /// Takes an open handle rather than a name, which lets DeletePrinter pass it straight to
        /// WithPrinter as the action.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "DeletePrinter", SetLastError = true)]
        private static extern bool DeletePrinterHandle(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "DeletePrinterConnectionW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeletePrinterConnection(string name);

        /// <summary>
        /// Reads the default printer name first and compares it case-insensitively with each
        /// printer. For example, attributes 0x18 give shared true and local false, and status 0x82
        /// gives offline true with the text 错误, because 0x2 comes before 0x80 in the table.
        /// </summary>
        public static IReadOnlyList<PrinterInfo> GetPrinters()
        {
            string defaultName = GetDefaultPrinterName();
            List<PrinterInfo2> printers;
            try
            {
                // Null name with level 2 enumerates the machine's own printers and connections in
                // full detail.
                printers = Enumerate<PrinterInfo2>((IntPtr b, int s, out int n, out int r) =>
                    EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 2, b, s, out n, out r));
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorRpcServerUnavailable)
            {
                // A stopped spooler has no printers to list; the pages then hint at starting it.
                return new PrinterInfo[0];
            }

            // Missing strings from the spooler become empty strings; the printer name itself is
            // taken as returned.
            return printers.ConvertAll(p => new PrinterInfo(
                p.PrinterName,
                p.DriverName ?? string.Empty,
                p.PortName ?? string.Empty,
                p.ShareName ?? string.Empty,
                p.Comment ?? string.Empty,
                p.Location ?? string.Empty,
                string.Equals(p.PrinterName, defaultName, StringComparison.OrdinalIgnoreCase),
                (p.Attributes & AttributeShared) != 0,
                (p.Attributes & AttributeNetwork) == 0,
                (p.Attributes & AttributeWorkOffline) != 0 || (p.Status & StatusOffline) != 0,
                StatusText(p.Status, PrinterStatusTexts, "就绪"),
                (int)p.Jobs,
                p.Attributes));
        }

        /// <summary>
        /// Opens the printer with use access and enumerates its jobs inside the handle's lifetime.
        /// A failing enumeration throws out of WithPrinter, whose finally still closes the handle.
        /// </summary>
        public static IReadOnlyList<PrintJobInfo> GetJobs(string printer)
        {
            List<JobInfo2> jobs = null;
            if (!WithPrinter(printer, PrinterAccessUse, handle =>
            {
                // First job 0 with a count of int.MaxValue asks for every queued job in one list.
                jobs = Enumerate<JobInfo2>((IntPtr b, int s, out int n, out int r) => EnumJobs(handle, 0, int.MaxValue, 2, b, s, out n, out r));
                return true;
            }, out int error))
            {
                // Reached only when OpenPrinter fails, since the action itself always returns true
                // or throws.
                throw new Win32Exception(error);
            }

            // A job without a printer name takes the name the caller passed in; a job with neither
            // status text nor a listed flag gets an empty status.
            return jobs.ConvertAll(job => new PrintJobInfo(
                job.JobId,
                job.PrinterName ?? printer,
                job.Document ?? string.Empty,
                job.UserName ?? string.Empty,
                string.IsNullOrEmpty(job.Status) ? StatusText(job.StatusFlags, JobStatusTexts, string.Empty) : job.Status,
                (int)job.TotalPages,
                job.Size,
                ToLocalTime(job.Submitted)));
        }

        /// <summary>
        /// Returns false when opening or purging fails; the error code is discarded.
        /// </summary>
        public static bool PurgeJobs(string printer)
        {
            return WithPrinter(printer, PrinterAllAccess, handle => SetPrinter(handle, 0, IntPtr.Zero, PrinterControlPurge), out _);
        }

        /// <summary>
        /// The job is addressed by its spooler ID on this printer's handle; failure only shows as
        /// false.
        /// </summary>
        public static bool CancelJob(string printer, int jobId)
        {
            return WithPrinter(printer, PrinterAllAccess, handle => SetJob(handle, jobId, 0, IntPtr.Zero, JobControlDelete), out _);
        }

        /// <summary>
        /// Null server and environment list the drivers installed for this machine's environment;
        /// the numeric driver version is passed on as decimal text.
        /// </summary>
        public static IReadOnlyList<PrinterDriverInfo> GetDrivers()
        {
            return Enumerate<DriverInfo2>((IntPtr b, int s, out int n, out int r) => EnumPrinterDrivers(null, null, 2, b, s, out n, out r))
                .ConvertAll(d => new PrinterDriverInfo(d.Name, d.Environment ?? string.Empty, d.DriverPath ?? string.Empty, d.Version.ToString()));
        }

        /// <summary>
        /// Standard TCP/IP ports take address, port number and protocol from the monitor's registry key.
        /// </summary>
        public static IReadOnlyList<PrinterPortInfo> GetPorts()
        {
            // Ports from other monitors get no host, port 0 and only their description.
            return Enumerate<PortInfo2>((IntPtr b, int s, out int n, out int r) => EnumPorts(null, 2, b, s, out n, out r)).ConvertAll(port =>
            {
                if (!string.Equals(port.MonitorName, TcpMonitor, StringComparison.OrdinalIgnoreCase))
                {
                    return new PrinterPortInfo(port.PortName, false, string.Empty, 0, port.Description ?? string.Empty);
                }

                // OpenSubKey yields null for a missing key, and the null-conditional reads then
                // give an empty host, port 0 and RAW.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TcpPortsKey + port.PortName))
                {
                    // A Protocol value of 2 reads as LPR and anything else, including a missing
                    // value, as RAW; PortNumber must be stored as a DWORD to come back as int,
                    // otherwise it reads as 0.
                    return new PrinterPortInfo(port.PortName, true, key?.GetValue("HostName") as string ?? string.Empty,
                        key?.GetValue("PortNumber") as int? ?? 0, key?.GetValue("Protocol") as int? == 2 ? "LPR" : "RAW");
                }
            });
        }

        /// <summary>
        /// Empty when no default printer is set or the spooler does not answer.
        /// </summary>
        public static string GetDefaultPrinterName()
        {
            // The first call with no buffer only reports the needed length in characters; a size
            // still 0 means there was nothing to report.
            int size = 0;
            GetDefaultPrinter(null, ref size);
            if (size == 0)
            {
                return string.Empty;
            }

            // The builder's capacity is the reported length, which the second call fills.
            var buffer = new StringBuilder(size);
            return GetDefaultPrinter(buffer, ref size) ? buffer.ToString() : string.Empty;
        }

        /// <summary>
        /// Passes the name straight to the spooler; failure shows only as false.
        /// </summary>
        public static bool SetDefaultPrinter(string printer)
        {
            return SetDefaultPrinterNative(printer);
        }

        /// <summary>
        /// Reads the printer's full level-2 record, clears the work-offline bit in place and writes
        /// the same record back. reason holds the system message for the failing call.
        /// </summary>
        public static bool ClearWorkOffline(string printer, out string reason)
        {
            bool ok = WithPrinter(printer, PrinterAllAccess, handle =>
            {
                // Size query; this call is expected to fail and only fills needed.
                GetPrinter(handle, 2, IntPtr.Zero, 0, out int needed);
                // At least one byte is allocated, so a zero size leads to a failing second
                // GetPrinter rather than a zero-size allocation.
                IntPtr buffer = Marshal.AllocHGlobal(Math.Max(needed, 1));
                try
                {
                    if (!GetPrinter(handle, 2, buffer, needed, out needed))
                    {
                        return false;
                    }

                    // The buffer is sent back as read, with the flag cleared and no security descriptor.
                    int attributes = (int)Marshal.OffsetOf<PrinterInfo2>(nameof(PrinterInfo2.Attributes));
                    // Only the work-offline bit changes; for example 0x448 becomes 0x048, and
                    // every other attribute and field is written back as read.
                    Marshal.WriteInt32(buffer, attributes, Marshal.ReadInt32(buffer, attributes) & ~(int)AttributeWorkOffline);
                    Marshal.WriteIntPtr(buffer, (int)Marshal.OffsetOf<PrinterInfo2>(nameof(PrinterInfo2.SecurityDescriptor)), IntPtr.Zero);
                    // The strings in the record point into this same buffer, so it is freed only
                    // after SetPrinter has returned.
                    return SetPrinter(handle, 2, buffer, 0);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }, out int error);
            // error comes from OpenPrinter or from the last failing call in the action, and
            // Win32Exception turns it into a readable message.
            reason = ok ? string.Empty : new Win32Exception(error).Message;
            return ok;
        }

        /// <summary>
        /// A network connection is removed as a connection, a local printer through its handle.
        /// </summary>
        public static bool DeletePrinter(PrinterInfo printer)
        {
            // IsLocal was derived in GetPrinters from the missing network attribute, so network
            // connections take the connection route.
            if (!printer.IsLocal)
            {
                return DeletePrinterConnection(printer.Name);
            }

            // Deleting a local printer needs a handle opened with full access.
            return WithPrinter(printer.Name, PrinterAllAccess, DeletePrinterHandle, out _);
        }

        /// <summary>
        /// Test page succeeds only on exit code 0; PrintUi waits for /k, so a timeout (-2) or a
        /// failed start (-1) also gives false.
        /// </summary>
        public static bool PrintTestPage(string printer)
        {
            // The name is put in quotes so names with spaces stay one argument.
            return ShellRunner.PrintUi($"/k /n \"{printer}\"").ExitCode == 0;
        }

        /// <summary>
        /// PrintUi does not wait for /o, so this returns as soon as the window process has started.
        /// </summary>
        public static void OpenPrinterQueue(string printer)
        {
            ShellRunner.PrintUi($"/o /n \"{printer}\"");
        }

        /// <summary>
        /// Opens the properties dialog without waiting; the result is not read.
        /// </summary>
        public static void OpenPrinterProperties(string printer)
        {
            ShellRunner.PrintUi($"/p /n \"{printer}\"");
        }

        /// <summary>
        /// Asks for the size first, then fills a buffer of that size; a list that grew in between is
        /// asked for again. Any other failure throws with the spooler's error.
        /// </summary>
        private static List<T> Enumerate<T>(EnumCall call)
        {
            // A zero buffer with size 0 makes the first call a pure size query.
            IntPtr buffer = IntPtr.Zero;
            int needed = 0;
            try
            {
                int returned;
                // Loops while the call fails with an insufficient buffer, replacing the buffer
                // with one of the reported size; this also covers a list that grew between calls.
                // FreeHGlobal accepts the initial zero pointer. When the first call already
                // succeeds, the loop never runs.
                while (!call(buffer, needed, out needed, out returned))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ErrorInsufficientBuffer)
                    {
                        throw new Win32Exception(error);
                    }

                    Marshal.FreeHGlobal(buffer);
                    buffer = Marshal.AllocHGlobal(needed);
                }

                // returned counts records, not bytes; the records sit back to back from the buffer
                // start, and their strings lie later in the same buffer.
                var items = new List<T>(returned);
                int size = Marshal.SizeOf<T>();
                for (int i = 0; i < returned; i++)
                {
                    // Record i starts at buffer plus i times the struct size, so with 3 records of
                    // size S they are read at offsets 0, S and 2S. PtrToStructure copies the
                    // strings out before the buffer is freed.
                    items.Add(Marshal.PtrToStructure<T>(buffer + i * size));
                }

                return items;
            }
            finally
            {
                // Runs on success and on every throw, so neither the size loop nor a bad record
                // leaks the buffer.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Opens the printer, runs the action on its handle and closes it; error is the Win32 code
        /// when opening or the action failed.
        /// </summary>
        private static bool WithPrinter(string printer, int access, Func<IntPtr, bool> action, out int error)
        {
            // Only the access mask is requested; data type and device mode stay null.
            var defaults = new PrinterDefaults { DesiredAccess = access };
            error = 0;
            if (!OpenPrinter(printer, out IntPtr handle, ref defaults))
            {
                // Read immediately after OpenPrinter, before any other call can replace the
                // thread's last error.
                error = Marshal.GetLastWin32Error();
                return false;
            }

            try
            {
                bool ok = action(handle);
                if (!ok)
                {
                    // Taken right after the action returns false, so it reflects the last spooler
                    // call the action made.
                    error = Marshal.GetLastWin32Error();
                }

                return ok;
            }
            finally
            {
                // Closed even when the action throws, as Enumerate does on spooler errors.
                ClosePrinter(handle);
            }
        }

        /// <summary>
        /// Returns the text of the first table entry whose flag is set, so table order is priority
        /// order. For example, job flags 0x90 give 正在打印, because 0x10 comes before 0x80; printer
        /// status 0 matches nothing and gives 就绪.
        /// </summary>
        private static string StatusText(uint status, (uint Flag, string Text)[] texts, string none)
        {
            foreach ((uint flag, string text) in texts)
            {
                if ((status & flag) != 0)
                {
                    return text;
                }
            }

            return none;
        }

        /// <summary>
        /// The spooler reports submission times in UTC; an empty time becomes DateTime.MinValue.
        /// </summary>
        private static DateTime ToLocalTime(SystemTime time)
        {
            // A zero year marks a job without a submission time.
            if (time.Year == 0)
            {
                return DateTime.MinValue;
            }

            // Milliseconds and day of week are dropped.
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
