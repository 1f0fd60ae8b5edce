/*
 * Tabs and the services a host window offers pages: status text, log display, navigation with an
 * optional payload, and a shared driver client.
 */
using PrinterToolbox.Services;

namespace PrinterToolbox
{
    internal enum TabKind
    {
        Repair = 0,
        Printers = 1,
        AddPrinter = 2,
        Driver = 3
    }

    internal interface IShellHost
    {
        void SetStatus(string message);
        void ShowLog();
        void Navigate(TabKind tab, string payload = null);
        // 驱动天空共享客户端
        DrvSkyClient DriverClient { get; }
    }
}
