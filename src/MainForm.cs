using System;
using System.Drawing;
using System.Windows.Forms;
using PrinterToolbox.Controls;
using PrinterToolbox.Services;

namespace PrinterToolbox
{
    /// <summary>主窗口：标题栏、四个功能页的切换按钮、内容区与底部状态栏。</summary>
    internal sealed class MainForm : Form, IShellHost
    {
        private readonly Control[] _pages;
        private readonly DriverPage _driverPage;
        private readonly ModernButton[] _tabButtons;
        private readonly Label _statusLabel;
        private LogForm _logForm;

        public MainForm()
        {
            Text = AppInfo.DisplayName + " " + AppInfo.Version;
            ClientSize = new Size(1180, 760);
            MinimumSize = new Size(980, 660);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Background;
            Font = Theme.UiFont(9F);
            Shown += (_, __) => UiKit.ApplyDpiScaling(this);

            var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty };
            var titleLabel = UiKit.Caption(AppInfo.DisplayName, 15F, Theme.Text, true);
            titleLabel.Location = new Point(20, 10);
            var brandLabel = UiKit.Caption(AppInfo.BrandLine, 9F, Theme.TextSecondary);
            brandLabel.Location = new Point(22, 40);
            var versionLabel = UiKit.Caption("版本 " + AppInfo.Version + " · " + AppInfo.CompanyName, 8.6F, Theme.TextMuted);
            header.Controls.AddRange(new Control[] { titleLabel, brandLabel, versionLabel });
            header.Resize += (_, __) => versionLabel.Location = new Point(header.Width - versionLabel.Width - 20, 26);

            string[] tabTexts = { "修复", "打印机", "添加打印机", "驱动下载" };
            var tabBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Theme.Background, Padding = new Padding(16, 10, 16, 0), Margin = Padding.Empty };
            _tabButtons = new ModernButton[tabTexts.Length];
            for (int i = 0; i < tabTexts.Length; i++)
            {
                var tab = (TabKind)i;
                _tabButtons[i] = UiKit.Button(tabTexts[i], ButtonKind.Secondary, 120, 36, 9.6F);
                _tabButtons[i].Click += (_, __) => Navigate(tab);
                tabBar.Controls.Add(_tabButtons[i]);
            }

            _driverPage = new DriverPage(this);
            _pages = new Control[] { new RepairPage(this), new PrintersPage(this), new AddPrinterPage(this), _driverPage };
            var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Margin = Padding.Empty };
            foreach (Control page in _pages)
            {
                page.Visible = false;
                content.Controls.Add(page);
            }

            var statusBar = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty, Padding = new Padding(0, 0, 116, 0) };
            _statusLabel = UiKit.Caption("就绪", 8.8F, Theme.TextSecondary);
            _statusLabel.AutoSize = false;
            _statusLabel.AutoEllipsis = true;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.Dock = DockStyle.Fill;
            _statusLabel.Padding = new Padding(14, 0, 0, 0);
            var logButton = UiKit.Button("运行日志", ButtonKind.Secondary, 92, 26, 8.6F);
            logButton.Click += (_, __) => ShowLog();
            statusBar.Controls.Add(logButton);
            statusBar.Controls.Add(_statusLabel);
            statusBar.Resize += (_, __) => logButton.Location = new Point(statusBar.Width - logButton.Width - 12, (statusBar.Height - logButton.Height) / 2);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Theme.Background };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            layout.Controls.Add(header, 0, 0);
            layout.Controls.Add(tabBar, 0, 1);
            layout.Controls.Add(content, 0, 2);
            layout.Controls.Add(statusBar, 0, 3);
            Controls.Add(layout);

            ShowPage(TabKind.Repair);
        }

        // 驱动天空共享客户端
        public DrvSkyClient DriverClient { get; } = new DrvSkyClient();

        public void Navigate(TabKind tab, string payload = null)
        {
            ShowPage(tab);
            (_pages[(int)tab] as IActivatablePage)?.OnActivated();
            if (tab == TabKind.Driver && !string.IsNullOrEmpty(payload)) _driverPage.SearchFor(payload);
        }

        public void SetStatus(string message)
        {
            // Pages may report from worker threads; the label is only touched on the UI thread.
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(() => SetStatus(message))); } catch { }
                return;
            }
            _statusLabel.Text = message;
        }

        public void ShowLog()
        {
            if (_logForm == null || _logForm.IsDisposed)
            {
                _logForm = new LogForm();
                _logForm.Show(this);
            }
            else
            {
                _logForm.Activate();
            }
        }

        private void ShowPage(TabKind tab)
        {
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i].Visible = i == (int)tab;
                _tabButtons[i].Kind = i == (int)tab ? ButtonKind.Primary : ButtonKind.Secondary;
            }
            RelayoutLists(_pages[(int)tab]);
        }

        // Mono leaves a ListView's header under its rows when the list was laid out before its
        // handle existed (an empty list on a page shown later); an empty update lays it out again.
        private static void RelayoutLists(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is ListView list)
                {
                    list.BeginUpdate();
                    list.EndUpdate();
                }
                RelayoutLists(child);
            }
        }
    }
}
