/*
 * Checks network reachability and finds printer-like devices on the local network. It does TCP
 * connects with a timeout, ICMP pings and reverse DNS lookups, finds the local /24 prefixes,
 * sweeps one prefix for hosts with printer-related ports open, and lists the local processes
 * listening on given TCP ports by reading netstat output. DiscoverAsync runs TcpAsync on each port
 * of each host, then ResolveHostAsync on hosts that qualify, and reports them through IProgress.
 * The probe methods catch their own errors and return false or fixed fallback values instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrinterToolbox.Services;

internal static class NetworkProbe
{
    /// <summary>
    /// Races the connect against a delay. A timeout returns false, and so does cancellation,
    /// because the cancelled delay task is the one WhenAny returns. A failed connect throws and is
    /// caught, which also gives false.
    /// </summary>
    public static async Task<bool> TcpAsync(string host, int port, int timeoutMs, CancellationToken cancellationToken)
    {
        try
        {
            using TcpClient client = new();
            Task connectTask = client.ConnectAsync(host, port);
            Task first = await Task.WhenAny(connectTask, Task.Delay(timeoutMs, cancellationToken)).ConfigureAwait(false);
            // WhenAny returns the task that finished first, so any task other than connectTask
            // means the delay won.
            if (!ReferenceEquals(first, connectTask)) return false;
            await connectTask.ConfigureAwait(false);
            return client.Connected;
        }
        catch { return false; }
    }

    public static async Task<PingResult> PingAsync(string host, int timeoutMs, CancellationToken cancellationToken)
    {
        try
        {
            using Ping ping = new();
            // WaitAsync turns cancellation into OperationCanceledException, and the catch below
            // turns that into a failed result carrying the exception message.
            PingReply reply = await ping.SendPingAsync(host, timeoutMs).WaitAsync(cancellationToken).ConfigureAwait(false);
            // The reported address falls back to the host string when the reply has none. The
            // status text is a fixed success text, or else the IPStatus name.
            return new PingResult(reply.Status == IPStatus.Success, reply.RoundtripTime, reply.Address?.ToString() ?? host, reply.Status == IPStatus.Success ? "连通" : reply.Status.ToString());
        }
        catch (Exception ex) { return new(false, 0, host, ex.Message); }
    }

    public static async Task<string> ResolveHostAsync(string address, int timeoutMs)
    {
        try
        {
            // When the timeout passes, WaitAsync throws TimeoutException, and the catch returns
            // the same placeholder used for an empty host name.
            IPHostEntry entry = await Dns.GetHostEntryAsync(address).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(entry.HostName) ? "未知" : entry.HostName;
        }
        catch { return "未知"; }
    }

    public static IReadOnlyList<string> LocalSubnetPrefixes()
    {
        List<string> result = [];
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    byte[] bytes = address.Address.GetAddressBytes();
                    string prefix = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.";
                    if (!result.Contains(prefix)) result.Add(prefix);
                }
            }
        }
        catch { }
        // Used when no prefix was found or enumeration failed, so callers always get at least one
        // prefix.
        if (result.Count == 0) result.Add("192.168.1.");
        return result;
    }

    /// <summary>
    /// Probes hosts 1 to 254 of the prefix. A concurrency below 1 is treated as 1.
    /// </summary>
    public static async Task DiscoverAsync(string prefix, IProgress<DiscoveredDevice>? progress, int concurrency, CancellationToken cancellationToken)
    {
        int[] ports = [9100, 631, 515, 9101, 445];
        using SemaphoreSlim gate = new(Math.Max(1, concurrency));
        List<Task> tasks = [];
        for (int host = 1; host <= 254; host++)
        {
            string address = prefix + host;
            // The slot is taken before the task starts and freed in its finally, capping how many
            // hosts are probed at once.
            // On cancellation the started probes are awaited first, since each frees its slot in the gate.
            try { await gate.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { await Task.WhenAll(tasks).ConfigureAwait(false); throw; }
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    List<int> openPorts = [];
                    foreach (int port in ports)
                    {
                        // Stops between ports without reporting; the finally still releases the
                        // slot.
                        if (cancellationToken.IsCancellationRequested) return;
                        if (await TcpAsync(address, port, 400, cancellationToken).ConfigureAwait(false)) openPorts.Add(port);
                    }
                    if (openPorts.Count == 0) return;
                    // A host with only 445 open is not reported. For example, {445} is dropped and
                    // {9100, 445} is reported.
                    if (openPorts.Count == 1 && openPorts[0] == 445) return;
                    string name = await ResolveHostAsync(address, 700).ConfigureAwait(false);
                    progress?.Report(new DiscoveredDevice(address, name, openPorts));
                    Logger.Info($"发现局域网打印设备 {address}（{name}）端口：{string.Join("/", openPorts)}");
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Logger.Warn($"探测 {address} 失败：{ex.Message}"); }
                finally { gate.Release(); }
            }, cancellationToken));
        }
        // Returns only after every started probe has finished and released its slot.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    public static bool LooksLikeIpAddress(string value) => IPAddress.TryParse(value.Trim(), out _);

    /// <summary>
    /// Reads rows of netstat that start with TCP and splits them on whitespace. Column 1 is the
    /// local address, column 3 is the state and column 4 is the PID. A row is kept when its port is
    /// wanted, its state contains LISTEN or the localized listening text, and its PID parses.
    /// </summary>
    public static IReadOnlyList<PortListener> GetTcpListeners(params int[] ports)
    {
        HashSet<int> wanted = new(ports);
        List<PortListener> result = [];
        ProcessResult netstat = ShellRunner.Run("netstat.exe", "-ano -p tcp", 15000, capture: true);
        foreach (string rawLine in netstat.StdOut.Split('\n'))
        {
            string line = rawLine.Trim();
            if (!line.StartsWith("TCP", StringComparison.OrdinalIgnoreCase)) continue;
            string[] parts = Regex.Split(line, "\\s+");
            if (parts.Length < 4) continue;
            string local = parts[1];
            int colon = local.LastIndexOf(':');
            // The port is taken after the last colon, so IPv6 forms work too; for example,
            // "[::]:9100" gives 9100.
            if (colon < 0 || !int.TryParse(local.Substring(colon + 1), out int port) || !wanted.Contains(port)) continue;
            string state = parts[3];
            if (state.IndexOf("LISTEN", StringComparison.OrdinalIgnoreCase) < 0 && !state.Contains("侦听")) continue;
            if (parts.Length < 5 || !int.TryParse(parts[4], out int pid)) continue;
            string processName = "未知进程";
            // A process that has exited or cannot be opened keeps the placeholder name.
            try { using Process process = Process.GetProcessById(pid); processName = process.ProcessName; } catch { }
            result.Add(new(port, pid, processName));
        }
        return result;
    }
}

internal sealed record PingResult(bool Success, long RoundtripTime, string Address, string StatusText);

internal sealed record DiscoveredDevice(string Address, string HostName, IReadOnlyList<int> OpenPorts)
{
    public string PortsText => string.Join(" / ", OpenPorts);
}

internal sealed record PortListener(int Port, int ProcessId, string ProcessName);
