/*
 * Shows the installed printer drivers and printer ports in two list views, with a footer that
 * holds a summary line and refresh, print-management and close buttons. The constructor builds a
 * three-row table layout and wires the events. Loading runs when the form is first shown, after
 * DPI scaling, and again on each refresh click. LoadAsync fetches drivers and then ports on worker
 * threads, refills both lists, and reports either the counts or the error message in the summary
 * label.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterToolbox.Controls;
using PrinterToolbox.Services;

namespace PrinterToolbox
{
    internal sealed class PrinterDriversForm : Form
    {
        private readonly ListView _driverList;
        private readonly ListView _portList;
        private readonly Label _summaryLabel;

        public PrinterDriversForm()
        {
            Text = "已安装打印驱动与端口 - 打印机工具箱";
            ClientSize = new Size(900, 560);
            MinimumSize = new Size(720, 420);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Background;
            Font = Theme.UiFont(9F);
            ShowInTaskbar = false;
            MinimizeBox = false;
            try
            {
                // The extracted icon is disposed by the using block, so a clone is assigned to the
                // form. Any failure is swallowed and the default icon stays.
                using (var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                    if (icon != null) Icon = (Icon)icon.Clone();
            }
            catch { }

            var driverCard = new SectionCard("已安装的打印驱动") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            var portCard = new SectionCard("打印端口") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            var footerCard = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };

            _driverList = UiKit.CreateList(("驱动名称", 320), ("环境", 120), ("驱动文件", 380));
            _driverList.Dock = DockStyle.Fill;
            driverCard.Content.Controls.Add(_driverList);
            _portList = UiKit.CreateList(("端口名称", 190), ("类型", 96), ("地址", 150), ("端口号", 76), ("协议", 76));
            _portList.Dock = DockStyle.Fill;
            portCard.Content.Controls.Add(_portList);
            _summaryLabel = UiKit.Caption("", 8.7F, Theme.TextSecondary);
            // The label sits to the right of the management button, which ends at x = 104 + 96 =
            // 200. Its size is fixed, so longer text is clipped rather than pushing the layout.
            _summaryLabel.Location = new Point(214, 12); _summaryLabel.AutoSize = false; _summaryLabel.Height = 20; _summaryLabel.Width = 360;
            var refreshButton = UiKit.Button("刷新", ButtonKind.Secondary, 80, 32, 8.8F);
            refreshButton.Location = new Point(14, 6);
            var managementButton = UiKit.Button("打印管理", ButtonKind.Secondary, 96, 32, 8.8F);
            managementButton.Location = new Point(104, 6);
            var closeButton = UiKit.Button("关闭", ButtonKind.Primary, 80, 32, 8.8F);
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            footerCard.Controls.Add(_summaryLabel); footerCard.Controls.Add(refreshButton); footerCard.Controls.Add(managementButton); footerCard.Controls.Add(closeButton);
            // Keeps the close button 96 px from the right edge (its 80 px width plus a 16 px gap).
            // Math.Max stops it at x = 200 so it never overlaps the management button. For
            // example, a width of 250 gives 154, which is clamped to 200.
            footerCard.Resize += (_, __) => closeButton.Location = new Point(Math.Max(200, footerCard.Width - 96), 6);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(14),
                BackColor = Theme.Background
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The drivers and ports rows split 58/42 whatever height remains after the fixed 52 px
            // footer row.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            layout.Controls.Add(driverCard, 0, 0); layout.Controls.Add(portCard, 0, 1); layout.Controls.Add(footerCard, 0, 2);
            Controls.Add(layout);

            refreshButton.Click += async (_, __) => await LoadAsync();
            managementButton.Click += (_, __) => ShellRunner.Open("printmanagement.msc", null);
            closeButton.Click += (_, __) => Close();
            Shown += async (_, __) => { UiKit.ApplyDpiScaling(this); await LoadAsync(); };
        }

        private async Task LoadAsync()
        {
            _summaryLabel.Text = "正在读取驱动与端口…";
            try
            {
                // The two reads run one after the other. If either throws, both lists keep their
                // old rows and the catch shows the message. Each await resumes on the UI thread,
                // so the list updates below happen there.
                var drivers = await Task.Run(PrinterApi.GetDrivers);
                var ports = await Task.Run(PrinterApi.GetPorts);
                _driverList.BeginUpdate();
                _driverList.Items.Clear();
                foreach (var d in drivers) UiKit.AddRow(_driverList, new[] { d.Name, d.Environment, d.DriverPath });
                _driverList.EndUpdate();
                _portList.BeginUpdate();
                _portList.Items.Clear();
                // A port number of 0 is shown as a dash. The description fills the protocol
                // column.
                foreach (var p in ports) UiKit.AddRow(_portList, new[] { p.Name, p.IsTcpIp ? "TCP/IP" : "本地", p.Address, p.PortNumber == 0 ? "—" : p.PortNumber.ToString(), p.Description });
                _portList.EndUpdate();
                _summaryLabel.Text = $"驱动 {drivers.Count} 个 · 端口 {ports.Count} 个（TCP/IP 端口可从注册表读取地址）";
            }
            catch (Exception ex) { _summaryLabel.Text = "读取失败：" + ex.Message; Logger.Warn("读取驱动/端口失败：" + ex.Message); }
        }
    }
}
