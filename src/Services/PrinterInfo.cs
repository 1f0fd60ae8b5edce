/*
 * Immutable records holding printer, print job, driver and port data. PrinterInfo adds two derived
 * display strings.
 */
using System;

namespace PrinterToolbox.Services;

internal sealed record PrinterInfo(
    string Name,
    string DriverName,
    string PortName,
    string ShareName,
    string Comment,
    string Location,
    bool IsDefault,
    bool IsShared,
    bool IsLocal,
    bool IsOffline,
    string StatusText,
    int JobCount,
    uint Attributes)
{
    public string ConnectionText => IsLocal ? "本地" : "网络";
    /// <summary>
    /// Returns a dash when not shared. When shared, it returns the share name, or a fixed text if
    /// the share name is blank.
    /// </summary>
    public string ShareText => !IsShared ? "—" : string.IsNullOrWhiteSpace(ShareName) ? "已共享" : ShareName;
}

internal sealed record PrintJobInfo(
    int Id,
    string PrinterName,
    string Document,
    string Owner,
    string Status,
    int Pages,
    long Size,
    DateTime Submitted);

internal sealed record PrinterDriverInfo(
    string Name,
    string Environment,
    string DriverPath,
    string Version);

internal sealed record PrinterPortInfo(
    string Name,
    bool IsTcpIp,
    string Address,
    int PortNumber,
    string Description);
