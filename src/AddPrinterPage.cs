/*
 * Builds a two-column page for adding printers: the left card connects a shared printer by UNC
 * path, creates a printer on a raw TCP port with an installed driver, or installs from an INF
 * file, and the right card scans a subnet for devices with open printer ports. Each button runs
 * its handler on the UI thread, checks the input fields, awaits a PrinterInstaller or NetworkProbe
 * call, then reports the outcome through status labels, message boxes, the shell status bar and
 * Logger. The connect, create and INF actions share the _busy flag set by SetBusy, so only one of
 * them runs at a time. Scanning uses its own cancellation source, and double-clicking a scan
 * result copies its address into the TCP fields. The driver list and subnet choices are filled on
 * Load and again each time the page is activated.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterToolbox.Controls;
using PrinterToolbox.Services;

namespace PrinterToolbox
{
  /// <summary>
  /// Printer creation assistant.
  /// </summary>
  internal sealed class AddPrinterPage : UserControl, IActivatablePage
  {
    /// <summary>
    /// Shell host that receives every status-bar message raised by this page.
    /// </summary>
    private readonly IShellHost _shell;

    private readonly RoundedTextBox _uncBox = new RoundedTextBox();
    private readonly RoundedTextBox _ipBox = new RoundedTextBox();
    private readonly RoundedTextBox _portBox = new RoundedTextBox();
    private readonly RoundedTextBox _nameBox = new RoundedTextBox();
    private readonly FlatComboBox _driverCombo = new FlatComboBox();
    private readonly FlatComboBox _prefixCombo = new FlatComboBox();

    private readonly ModernButton _connectButton;
    private readonly ModernButton _testShareButton;
    private readonly ModernButton _testPortButton;
    private readonly ModernButton _createButton;
    private readonly ModernButton _refreshDriversButton;
    private readonly ModernButton _wizardButton;
    private readonly ModernButton _infButton;

    private readonly ModernButton _scanButton;
    private readonly ModernButton _stopScanButton;
    private readonly ListView _discoveredList;
    private readonly Label _scanStatusLabel;
    private readonly Label _shareStatusLabel;
    private readonly Label _portStatusLabel;

    /// <summary>
    /// Cancellation source for the scan in progress. It is replaced at the start of each scan and
    /// the previous one is disposed there, so it stays null until the first scan.
    /// </summary>
    private CancellationTokenSource _scanCts;
    /// <summary>
    /// True while a connect, create or INF install is running. The connect and create handlers
    /// return at once while it is set.
    /// </summary>
    private bool _busy;

    public AddPrinterPage(IShellHost shell)
    {
      _shell = shell;
      Dock = DockStyle.Fill;
      BackColor = Theme.Background;
      Padding = new Padding(16, 12, 16, 12);

      // ---------------------------------------------------------- left card
      var leftCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0) };
      // Lets the card scroll when the auto-sized left layout grows taller than the visible area.
      leftCard.AutoScroll = true;
      var leftLayout = new TableLayoutPanel
      {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 1,
        Padding = new Padding(18, 14, 18, 16),
        BackColor = Color.White
      };
      // The single column takes the full width. Rows are appended one at a time by AddRow, which
      // grows RowCount.
      leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

      // ========== section 1: network share ==========
      AddRow(UiKit.Heading("共享打印机（局域网）"), 28, 4, leftLayout);
      AddRow(UiKit.Caption("输入 \\\\计算机名\\共享名，或直接输入 192.168.1.20\\HP1108", 8.6f, null, false), 20, 6, leftLayout);

      var uncRow = new TableLayoutPanel
      {
        ColumnCount = 2,
        RowCount = 1,
        Dock = DockStyle.Fill,
        BackColor = Color.White,
        Margin = Padding.Empty,
        ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 100) },
      };
      // Only a hint. Value stays empty until the user types, and the handlers trim and validate
      // whatever is entered.
      _uncBox.SetPlaceholder(@"\\192.168.1.20\HP1108");
      _uncBox.Height = 34;
      _shareStatusLabel = UiKit.Caption("尚未检测", 8.4f, Theme.TextMuted, false);
      _testShareButton = UiKit.Button("检测共享", ButtonKind.Secondary, 92, 34, 9.2f);
      _uncBox.Dock = DockStyle.Fill;
      _uncBox.Margin = new Padding(0, 0, 8, 0);
      _testShareButton.Dock = DockStyle.Fill;
      _testShareButton.Margin = Padding.Empty;
      uncRow.Controls.Add(_uncBox, 0, 0);
      uncRow.Controls.Add(_testShareButton, 1, 0);
      AddRow(uncRow, 38, 4, leftLayout);
      AddRow(_shareStatusLabel, 20, 6, leftLayout);

      var connectRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
      _connectButton = UiKit.Button("连接并添加", ButtonKind.Primary, 128, 38, 9.2f);
      _connectButton.Margin = new Padding(0, 0, 8, 0);
      connectRow.Controls.Add(_connectButton);
      AddRow(connectRow, 44, 10, leftLayout);

      AddRow(UiKit.Separator(), 1, 14, leftLayout);

      // ========== section 2: IP direct ==========
      AddRow(UiKit.Heading("IP 直连打印机（网口 / 无线）"), 28, 4, leftLayout);
      AddRow(UiKit.Caption("适用于网络打印机：直接连接打印机的 9100 端口打印", 8.6f, null, false), 20, 6, leftLayout);

      var ipRow = new TableLayoutPanel
      {
        ColumnCount = 3,
        RowCount = 1,
        Dock = DockStyle.Fill,
        BackColor = Color.White,
        Margin = Padding.Empty,
        ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 52), new ColumnStyle(SizeType.Absolute, 96) },
      };
      _ipBox.SetPlaceholder("192.168.1.20");
      _ipBox.Height = 34;
      _ipBox.Dock = DockStyle.Fill;
      _ipBox.Margin = new Padding(0, 0, 8, 0);
      var portLabel = UiKit.Caption("端口", 9f, null, false);
      portLabel.TextAlign = ContentAlignment.MiddleCenter;
      portLabel.Dock = DockStyle.Fill;
      portLabel.Margin = new Padding(0, 0, 8, 0);
      // The port starts at 9100 and is reset to 9100 whenever a discovered device is
      // double-clicked.
      _portBox.Value = "9100";
      _portBox.Height = 34;
      _portBox.Dock = DockStyle.Fill;
      _portBox.Margin = Padding.Empty;
      ipRow.Controls.Add(_ipBox, 0, 0);
      ipRow.Controls.Add(portLabel, 1, 0);
      ipRow.Controls.Add(_portBox, 2, 0);
      AddRow(ipRow, 38, 4, leftLayout);

      var probeRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
      _testPortButton = UiKit.Button("检测端口", ButtonKind.Secondary, 96, 34, 9.2f);
      _testPortButton.Margin = new Padding(0, 0, 10, 0);
      _portStatusLabel = UiKit.Caption("尚未检测", 8.4f, Theme.TextMuted, false);
      probeRow.Controls.Add(_testPortButton);
      probeRow.Controls.Add(_portStatusLabel);
      AddRow(probeRow, 36, 8, leftLayout);

      var driverRow = new TableLayoutPanel
      {
        ColumnCount = 2,
        RowCount = 1,
        Dock = DockStyle.Fill,
        BackColor = Color.White,
        Margin = Padding.Empty,
        ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 84) },
      };
      _refreshDriversButton = UiKit.Button("刷新", ButtonKind.Secondary, 76, 34, 9.2f);
      _driverCombo.Dock = DockStyle.Fill;
      _driverCombo.Margin = new Padding(0, 0, 8, 0);
      _refreshDriversButton.Dock = DockStyle.Fill;
      _refreshDriversButton.Margin = Padding.Empty;
      driverRow.Controls.Add(_driverCombo, 0, 0);
      driverRow.Controls.Add(_refreshDriversButton, 1, 0);
      AddRow(UiKit.Caption("打印驱动（系统已安装的驱动）", 8.6f, null, false), 18, 2, leftLayout);
      AddRow(driverRow, 38, 8, leftLayout);

      AddRow(UiKit.Caption("打印机名称（显示在“设备和打印机”中）", 8.6f, null, false), 18, 2, leftLayout);
      _nameBox.SetPlaceholder("例如：财务室打印机");
      _nameBox.Height = 34;
      AddRow(_nameBox, 34, 8, leftLayout);

      var createRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
      _createButton = UiKit.Button("创建并添加打印机", ButtonKind.Primary, 156, 38, 9.2f);
      _createButton.Margin = new Padding(0, 0, 8, 0);
      createRow.Controls.Add(_createButton);
      AddRow(createRow, 44, 10, leftLayout);

      AddRow(UiKit.Separator(), 1, 12, leftLayout);

      // ========== section 3: local USB ==========
      AddRow(UiKit.Heading("本机 USB 打印机"), 28, 4, leftLayout);
      AddRow(UiKit.Caption("USB 打印机建议使用厂商驱动；下载的驱动解压后可通过 INF 安装", 8.6f, null, false), 20, 6, leftLayout);

      var infRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
      _wizardButton = UiKit.Button("打开系统添加向导", ButtonKind.Secondary, 156, 36, 9.2f);
      _wizardButton.Margin = new Padding(0, 0, 10, 0);
      _infButton = UiKit.Button("从 INF 安装", ButtonKind.Secondary, 124, 36, 9.2f);
      infRow.Controls.Add(_wizardButton);
      infRow.Controls.Add(_infButton);
      AddRow(infRow, 40, 0, leftLayout);

      leftCard.Controls.Add(leftLayout);

      // -------------------------------------------------- right card: scan
      var rightCard = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
      // Fixed grid of five rows. Only row 3, the results list, is percent-sized, so it takes all
      // height left after the fixed rows.
      var rightLayout = new TableLayoutPanel
      {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 5,
        Padding = new Padding(18, 14, 18, 14),
        BackColor = Color.White
      };
      rightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
      rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
      rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
      rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

      var scanHeading = UiKit.Heading("局域网打印设备搜索");
      scanHeading.Dock = DockStyle.Fill;
      rightLayout.Controls.Add(scanHeading, 0, 0);

      var scanDesc = UiKit.Caption("自动探测开放打印端口的设备，双击结果可填入左侧 IP", 8.4f, null, false);
      scanDesc.Dock = DockStyle.Fill;
      rightLayout.Controls.Add(scanDesc, 0, 1);

      var scanBar = new TableLayoutPanel
      {
        ColumnCount = 4,
        RowCount = 1,
        Dock = DockStyle.Fill,
        BackColor = Color.White,
        Margin = new Padding(0, 2, 0, 6),
      };
      scanBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
      scanBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      scanBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
      scanBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
      var subnetLabel = UiKit.Caption("网段", 9f, null, false);
      subnetLabel.Dock = DockStyle.Fill;
      subnetLabel.TextAlign = ContentAlignment.MiddleLeft;
      subnetLabel.Margin = Padding.Empty;
      _prefixCombo.Dock = DockStyle.Fill;
      _prefixCombo.Margin = new Padding(0, 0, 8, 0);
      _scanButton = UiKit.Button("开始扫描", ButtonKind.Primary, 100, 34, 9.2f);
      _scanButton.Dock = DockStyle.Fill;
      _scanButton.Margin = new Padding(0, 0, 8, 0);
      _stopScanButton = UiKit.Button("停止", ButtonKind.Secondary, 76, 34, 9.2f);
      _stopScanButton.Dock = DockStyle.Fill;
      _stopScanButton.Margin = Padding.Empty;
      // Stop stays disabled until a scan starts. StartScanAsync toggles it together with the scan
      // button.
      _stopScanButton.Enabled = false;
      scanBar.Controls.Add(subnetLabel, 0, 0);
      scanBar.Controls.Add(_prefixCombo, 1, 0);
      scanBar.Controls.Add(_scanButton, 2, 0);
      scanBar.Controls.Add(_stopScanButton, 3, 0);
      rightLayout.Controls.Add(scanBar, 0, 2);

      // Each item's Tag is set to its DiscoveredDevice in the scan progress callback, and the
      // double-click handler reads it back from there.
      _discoveredList = UiKit.CreateList(("IP 地址", 130), ("主机名", 150), ("开放端口", 130));
      _discoveredList.Dock = DockStyle.Fill;
      rightLayout.Controls.Add(_discoveredList, 0, 3);

      _scanStatusLabel = UiKit.Caption("扫描本网段 254 个地址的 9100 / 631 / 515 端口", 8.6f, null, false);
      _scanStatusLabel.Dock = DockStyle.Fill;
      _scanStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
      _scanStatusLabel.AutoSize = false;
      rightLayout.Controls.Add(_scanStatusLabel, 0, 4);

      rightCard.Controls.Add(rightLayout);

      var columns = new TableLayoutPanel
      {
        Dock = DockStyle.Fill,
        ColumnCount = 2,
        RowCount = 1,
        BackColor = Theme.Background,
        Margin = Padding.Empty
      };
      columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
      columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
      columns.Controls.Add(leftCard, 0, 0);
      columns.Controls.Add(rightCard, 1, 0);

      Controls.Add(columns);

      WireEvents();
      // Load fills subnets and drivers once the control is created. OnActivated repeats this on
      // later visits.
      Load += async (_, _) => await InitializeAsync();
    }

    public void OnActivated()
    {
      // Refresh driver list and network subnets each time the page is shown.
      _ = InitializeAsync();
    }

    private void WireEvents()
    {
      _testShareButton.Click += async (_, _) => await TestShareAsync();
      _connectButton.Click += async (_, _) => await ConnectSharedPrinterAsync();
      _testPortButton.Click += async (_, _) => await TestPortAsync();
      _createButton.Click += async (_, _) => await CreateTcpPrinterAsync();
      _refreshDriversButton.Click += (_, _) => LoadDrivers();
      _wizardButton.Click += (_, _) => PrinterInstaller.OpenAddPrinterWizard();
      _infButton.Click += async (_, _) => await InstallFromInfAsync();
      _scanButton.Click += async (_, _) => await StartScanAsync();
      // The null check covers a stop before any scan has run. The button is otherwise enabled only
      // while a scan is in progress.
      _stopScanButton.Click += (_, _) => _scanCts?.Cancel();
      _discoveredList.DoubleClick += (_, _) =>
      {
        // Double-clicking empty space leaves no selection, so nothing is filled.
        if (_discoveredList.SelectedItems.Count == 0) return;
        if (_discoveredList.SelectedItems[0].Tag is DiscoveredDevice device)
        {
          _ipBox.Value = device.Address;
          // The port is forced back to 9100 even if the device listed only other open ports.
          _portBox.Value = "9100";
          // An existing name is kept. An empty one becomes the default label plus the address,
          // matching the default CreateTcpPrinterAsync would use.
          if (_nameBox.Value.Trim().Length == 0) _nameBox.Value = "网络打印机 " + device.Address;
          _shell.SetStatus("已填入打印机地址 " + device.Address);
        }
      };
    }

    /// <summary>
    /// Runs synchronously despite returning a Task. It appends new subnet prefixes without clearing
    /// old ones, selects the first only when nothing is selected yet, then reloads drivers.
    /// </summary>
    private Task InitializeAsync()
    {
      foreach (var prefix in NetworkProbe.LocalSubnetPrefixes())
      {
        // Contains compares strings by value, so prefixes seen on an earlier activation are not
        // added twice.
        if (!_prefixCombo.Items.Contains(prefix)) _prefixCombo.Items.Add(prefix);
      }
      if (_prefixCombo.Items.Count > 0 && _prefixCombo.SelectedIndex < 0) _prefixCombo.SelectedIndex = 0;
      LoadDrivers();
      return Task.FromResult(true);
    }

    private void LoadDrivers()
    {
      // The selection is captured before Clear because clearing the items also clears the
      // selection.
      string previous = _driverCombo.SelectedItem as string;
      _driverCombo.Items.Clear();
      try
      {
        // Entries with a blank name are dropped, so the combo holds only names that can be passed
        // to AddTcpIpPrinterAsync.
        foreach (var driver in PrinterApi.GetDrivers())
        {
          if (string.IsNullOrWhiteSpace(driver.Name)) continue;
          _driverCombo.Items.Add(driver.Name);
        }
        if (_driverCombo.Items.Count == 0)
        {
          // Only the status bar is told about an empty list. CreateTcpPrinterAsync then refuses to
          // run because no driver is selected.
          _shell.SetStatus("未读取到已安装驱动，请先到“驱动下载”页安装驱动");
        }
        // The previous driver is reselected if it still exists. Otherwise the first item is
        // chosen, or none when the list is empty.
        if (previous != null && _driverCombo.Items.Contains(previous))
        {
          _driverCombo.SelectedItem = previous;
        }
        else if (_driverCombo.Items.Count > 0)
        {
          _driverCombo.SelectedIndex = 0;
        }
      }
      catch (Exception ex)
      {
        // A read failure is only logged, leaving the combo with whatever items were added before
        // the exception.
        Logger.Warn("读取打印驱动失败：" + ex.Message);
      }
    }

    // ------------------------------------------------------------ share section

    private async Task TestShareAsync()
    {
      try
      {
        // Trailing backslashes are stripped after normalising, so a path typed with a final
        // separator is checked the same way as one without.
        string path = PrinterInstaller.NormalizeUncPath(_uncBox.Value).TrimEnd('\\');
        if (!PrinterInstaller.IsValidUncPath(path))
        {
          SetShareStatus("请输入完整路径，例如 \\\\192.168.1.20\\HP1108", Theme.Danger);
          _uncBox.FocusInput();
          return;
        }
        string host = PrinterInstaller.GetUncHost(path);
        SetShareStatus("正在检测 " + host + " …", Theme.TextSecondary);
        _testShareButton.Enabled = false;
        try
        {
          // The ping runs first and the port 445 probe second, so a host that answers neither
          // makes the user wait for both timeouts, about 2.7 seconds in total.
          var ping = await NetworkProbe.PingAsync(host, 1200, CancellationToken.None);
          bool smb = await NetworkProbe.TcpAsync(host, 445, 1500, CancellationToken.None);
          // An open port 445 counts as reachable even if ping timed out. Ping alone only yields a
          // warning, and neither yields an error.
          if (smb)
          {
            SetShareStatus("共享主机可达（Ping：" + (ping.Success ? "通" : "超时") + "，445 端口开放）", Theme.Success);
          }
          else if (ping.Success)
          {
            SetShareStatus("主机可 Ping 通，但 445 端口未开放：请开启“文件和打印机共享”或检查防火墙", Theme.Warning);
          }
          else
          {
            SetShareStatus("无法连接该主机：请检查计算机名/IP、网段和防火墙设置", Theme.Danger);
          }
          Logger.Info(string.Format("检测共享打印机 {0}：ping={1} smb={2}", path, ping.Success, smb));
        }
        finally
        {
          // Re-enables the button whether the probes return or throw. The outer catch below also
          // covers failures in path normalisation or host extraction before this try.
          _testShareButton.Enabled = true;
        }
      }
      catch (Exception ex)
      {
        _testShareButton.Enabled = true;
        SetShareStatus("检测失败：" + ex.Message, Theme.Danger);
        Logger.Error("检测共享打印机失败：" + ex);
      }
    }

    private async Task ConnectSharedPrinterAsync()
    {
      // The same validation as TestShareAsync is repeated here, so connecting does not depend on a
      // prior test.
      if (_busy) return;
      string path = PrinterInstaller.NormalizeUncPath(_uncBox.Value).TrimEnd('\\');
      if (!PrinterInstaller.IsValidUncPath(path))
      {
        MessageBox.Show("请输入正确的共享路径，例如 \\\\192.168.1.20\\HP1108", "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _uncBox.FocusInput();
        return;
      }

      SetBusy(true, "正在连接共享打印机…");
      try
      {
        var result = await PrinterInstaller.AddNetworkPrinterAsync(path, CancellationToken.None);
        // The result's Success flag picks both the log level and the message box icon. A failed
        // result is reported but does not throw.
        Logger.Write(result.Success ? LogLevel.Info : LogLevel.Warning, result.Message);
        _shell.SetStatus(result.Message);
        MessageBox.Show(result.Message, "打印机工具箱", MessageBoxButtons.OK,
          result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        if (result.Success)
        {
          // The share status changes only on success. A failed result leaves the label as it was
          // before.
          SetShareStatus("已添加：" + path, Theme.Success);
        }
      }
      catch (Exception ex)
      {
        Logger.Error("连接共享打印机失败：" + ex);
        SetShareStatus("连接失败：" + ex.Message, Theme.Danger);
        MessageBox.Show("连接共享打印机失败：\n\n" + ex.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      finally
      {
        // An empty status leaves the shell showing the result message set above, because SetBusy
        // skips empty text.
        SetBusy(false, string.Empty);
      }
    }

    // ---------------------------------------------------------- tcp section

    private async Task TestPortAsync()
    {
      string address = _ipBox.Value.Trim();
      // Accepts any text IPAddress.TryParse accepts, including IPv6 forms. The parsed value is
      // discarded and the trimmed text is passed on.
      if (!IPAddress.TryParse(address, out _))
      {
        SetPortStatus("请输入正确的 IP 地址", Theme.Danger);
        return;
      }
      // Checks the port before probing. For example, 0, 70000 or non-numeric text all fail here
      // and no network call is made.
      if (!int.TryParse(_portBox.Value.Trim(), out int port) || port <= 0 || port > 65535)
      {
        SetPortStatus("端口号应为 1-65535", Theme.Danger);
        return;
      }

      SetPortStatus("正在检测…", Theme.TextSecondary);
      _testPortButton.Enabled = false;
      try
      {
        // Unlike the share test, the TCP probe runs before the ping, and both always run, so a
        // dead host costs up to 1800 plus 1200 ms.
        bool open = await NetworkProbe.TcpAsync(address, port, 1800, CancellationToken.None);
        var ping = await NetworkProbe.PingAsync(address, 1200, CancellationToken.None);
        // An open port wins regardless of ping. A ping reply alone gives a warning that the chosen
        // port is closed.
        if (open)
        {
          SetPortStatus(string.Format("端口 {0} 开放，可以添加打印机", port), Theme.Success);
        }
        else if (ping.Success)
        {
          SetPortStatus(string.Format("主机可 Ping 通，但 {0} 端口未开放", port), Theme.Warning);
        }
        else
        {
          SetPortStatus("无法连接打印机，请检查 IP、网线和网段", Theme.Danger);
        }
        Logger.Info(string.Format("检测打印机 {0}:{1} → open={2}, ping={3}", address, port, open, ping.Success));
      }
      catch (Exception ex)
      {
        SetPortStatus("检测失败：" + ex.Message, Theme.Danger);
        Logger.Error("检测打印端口失败：" + ex);
      }
      finally
      {
        _testPortButton.Enabled = true;
      }
    }

    private async Task CreateTcpPrinterAsync()
    {
      if (_busy) return;
      string address = _ipBox.Value.Trim();
      if (!IPAddress.TryParse(address, out _))
      {
        MessageBox.Show("请输入正确的打印机 IP 地址", "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      if (!int.TryParse(_portBox.Value.Trim(), out int port) || port <= 0 || port > 65535)
      {
        MessageBox.Show("端口号应为 1-65535，默认 9100", "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      // Only an item picked from the list counts. Text typed into the combo is ignored because
      // SelectedItem stays null.
      string driverName = _driverCombo.SelectedItem as string ?? string.Empty;
      if (driverName.Length == 0)
      {
        MessageBox.Show("请选择打印驱动。若列表为空，说明系统尚未安装对应驱动，请先在“驱动下载”页搜索并安装。", "打印机工具箱",
          MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      string printerName = _nameBox.Value.Trim();
      // An empty name defaults to the label plus the IP and is written back into the box, so the
      // user sees the name that was actually used.
      if (printerName.Length == 0)
      {
        printerName = "网络打印机 " + address;
        _nameBox.Value = printerName;
      }

      // The port and printer are created by one PrinterInstaller call, and the page blocks the
      // other install actions until it returns.
      SetBusy(true, "正在创建端口并添加打印机…");
      try
      {
        var result = await PrinterInstaller.AddTcpIpPrinterAsync(address, port, driverName, printerName, CancellationToken.None);
        Logger.Write(result.Success ? LogLevel.Info : LogLevel.Warning, result.Message);
        _shell.SetStatus(result.Message);
        MessageBox.Show(result.Message, "打印机工具箱", MessageBoxButtons.OK,
          result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
      }
      catch (Exception ex)
      {
        Logger.Error("添加 IP 打印机失败：" + ex);
        _shell.SetStatus("添加打印机失败：" + ex.Message);
        MessageBox.Show("添加打印机失败：\n\n" + ex.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      finally
      {
        SetBusy(false, string.Empty);
      }
    }

    // ---------------------------------------------------------- usb section

    private async Task InstallFromInfAsync()
    {
      // The dialog is disposed only after the await finishes, but FileName is read before the
      // call, so the install does not depend on it.
      using (var dialog = new OpenFileDialog())
      {
        dialog.Title = "选择打印机驱动 INF 文件";
        dialog.Filter = "驱动安装信息 (*.inf)|*.inf|所有文件 (*.*)|*.*";
        dialog.CheckFileExists = true;
        // Owning the dialog by the parent form keeps it modal over the window. Cancelling returns
        // before the page is marked busy.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;

        SetBusy(true, "正在调用 INF 安装…");
        try
        {
          // Two empty strings are passed along with the chosen file. Their meaning lies with
          // AddPrinterFromInfAsync.
          var result = await PrinterInstaller.AddPrinterFromInfAsync(dialog.FileName, string.Empty, string.Empty, CancellationToken.None);
          Logger.Write(result.Success ? LogLevel.Info : LogLevel.Warning, result.Message);
          _shell.SetStatus(result.Message);
          MessageBox.Show(result.Message, "打印机工具箱", MessageBoxButtons.OK,
            result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
          Logger.Error("INF 安装失败：" + ex);
          _shell.SetStatus("INF 安装失败：" + ex.Message);
          MessageBox.Show("INF 安装失败：\n\n" + ex.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
          SetBusy(false, string.Empty);
        }
      }
    }

    // ------------------------------------------------------- scan section

    private async Task StartScanAsync()
    {
      // A chosen list item is preferred, and typed text is the fallback, so a subnet can be
      // entered by hand.
      string prefix = (_prefixCombo.SelectedItem as string ?? _prefixCombo.Text).Trim();
      // A trailing dot is added so prefix plus a host number forms an address, and so the typed
      // form and the listed form are checked alike.
      if (!prefix.EndsWith(".", StringComparison.Ordinal)) prefix += ".";
      if (!IsValidSubnet(prefix))
      {
        MessageBox.Show("网段格式应为 192.168.1.", "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      _discoveredList.Items.Clear();
      // The scan button is disabled during a scan, so the source disposed here belongs to a
      // finished scan, not a running one.
      _scanCts?.Dispose();
      _scanCts = new CancellationTokenSource();
      var token = _scanCts.Token;

      _scanButton.Enabled = false;
      _stopScanButton.Enabled = true;
      _scanStatusLabel.ForeColor = Theme.TextSecondary;
      _scanStatusLabel.Text = "正在扫描 " + prefix + "1-254 …";
      _shell.SetStatus("正在扫描局域网打印设备…");
      Logger.Info("开始扫描局域网打印设备：" + prefix + "0/24");

      // Progress is created on the UI thread, so each report is posted back to it and the list can
      // be updated directly.
      var progress = new Progress<DiscoveredDevice>(device =>
      {
        // Reports that arrive after Stop, or after the page is disposed, are dropped so a stopped
        // scan adds no more rows.
        if (IsDisposed || token.IsCancellationRequested) return;
        var item = new ListViewItem(new[] { device.Address, device.HostName, device.PortsText }) { Tag = device };
        _discoveredList.Items.Add(item);
        _scanStatusLabel.Text = string.Format("扫描中… 已发现 {0} 台设备", _discoveredList.Items.Count);
      });

      try
      {
        // Passing the token to Task.Run as well means a scan cancelled before it starts also ends
        // in OperationCanceledException.
        await Task.Run(() => NetworkProbe.DiscoverAsync(prefix, progress, 48, token), token);
        // The final message and colour depend only on how many rows were added. Zero found is
        // shown as a warning, not an error.
        _scanStatusLabel.Text = _discoveredList.Items.Count == 0
          ? "扫描完成，未发现开放打印端口的设备（可尝试直接输入打印机 IP）"
          : string.Format("扫描完成，共发现 {0} 台设备，双击可填入左侧", _discoveredList.Items.Count);
        _scanStatusLabel.ForeColor = _discoveredList.Items.Count == 0 ? Theme.Warning : Theme.Success;
        _shell.SetStatus(_scanStatusLabel.Text);
      }
      catch (OperationCanceledException)
      {
        // On cancel the label keeps the colour set at scan start. Rows already found stay in the
        // list.
        _scanStatusLabel.Text = "扫描已停止";
        _shell.SetStatus("局域网扫描已停止");
      }
      catch (Exception ex)
      {
        _scanStatusLabel.Text = "扫描失败：" + ex.Message;
        _shell.SetStatus("局域网扫描失败");
        // Only the exception message is logged here, not the full exception as in the other
        // handlers.
        Logger.Error("局域网扫描失败：" + ex.Message);
      }
      finally
      {
        // Both buttons are restored on every exit path, so another scan can be started after
        // success, stop or failure.
        _scanButton.Enabled = true;
        _stopScanButton.Enabled = false;
      }
    }

    // --------------------------------------------------------- helpers

    private void SetShareStatus(string text, Color color)
    {
      _shareStatusLabel.Text = text;
      _shareStatusLabel.ForeColor = color;
    }

    private void SetPortStatus(string text, Color color)
    {
      _portStatusLabel.Text = text;
      _portStatusLabel.ForeColor = color;
    }

    private void SetBusy(bool busy, string status)
    {
      // The flag and the three install buttons change together. The test and scan buttons are
      // managed by their own handlers.
      _busy = busy;
      _connectButton.Enabled = !busy;
      _createButton.Enabled = !busy;
      _infButton.Enabled = !busy;
      UseWaitCursor = busy;
      // An empty status leaves the shell text unchanged, which is why each finally block passes
      // string.Empty.
      if (status.Length > 0) _shell.SetStatus(status);
    }

    /// <summary>
    /// Requires exactly three dot-separated integers from 0 to 255 once trailing dots are removed.
    /// Empty or out-of-range parts fail, so a part of 256 or a doubled dot is rejected.
    /// </summary>
    private static bool IsValidSubnet(string prefix)
    {
      // TrimEnd removes every trailing dot, so a prefix ending in two dots still yields three
      // parts when the rest is valid.
      string[] parts = prefix.TrimEnd('.').Split('.');
      if (parts.Length != 3) return false;
      foreach (string part in parts)
      {
        if (!int.TryParse(part, out int value) || value < 0 || value > 255) return false;
      }
      return true;
    }

    /// <summary>
    /// Sets the control to fill its cell with the given bottom gap, then appends one fixed-height
    /// row. Controls.Add without a position puts the control in the next free cell of the single
    /// column, so rows appear in call order.
    /// </summary>
    private static void AddRow(Control control, float height, int bottomMargin, TableLayoutPanel leftLayout)
    {
      control.Dock = DockStyle.Fill;
      control.Margin = new Padding(0, 0, 0, bottomMargin);
      // RowCount and RowStyles grow together, so each control gets its own row with a matching
      // height style.
      leftLayout.RowCount++;
      leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
      leftLayout.Controls.Add(control);
    }
  }
}
