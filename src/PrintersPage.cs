/*
 * Shows the local printers in one list and the print jobs of the selected printer in a second
 * list, with toolbar buttons, double-clicks and context menus that act on the current selection.
 * RefreshAsync reads printers on a worker thread and rebuilds the list on the UI thread. Changing
 * the selection drives LoadJobsForSelection, which fetches jobs the same way and drops results
 * that a later selection has superseded. Action methods read SelectedPrinter or SelectedJob, call
 * PrinterApi synchronously on the UI thread, log and report the outcome through the shell status,
 * then reload whatever the action changed. Button enablement is shared state: SetButtonsEnabled
 * blocks the buttons during a refresh, and UpdateButtons recomputes them from the selections and
 * the _loading flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterToolbox.Controls;
using PrinterToolbox.Services;

namespace PrinterToolbox
{
    /// <summary>
    /// 打印机页：本机打印机列表、默认打印机、打印队列与任务管理。
    /// </summary>
    internal sealed class PrintersPage : UserControl, IActivatablePage
    {
        private readonly IShellHost _shell;
        private readonly ListView _printerList;
        private readonly ListView _jobList;
        private readonly ModernButton _refreshButton;
        private readonly ModernButton _defaultButton;
        private readonly ModernButton _testButton;
        private readonly ModernButton _queueButton;
        private readonly ModernButton _deleteButton;
        private readonly ModernButton _propertiesButton;
        private readonly ModernButton _devicesButton;
        private readonly ModernButton _driversButton;
        private readonly ModernButton _cancelJobButton;
        private readonly ModernButton _purgeButton;
        private readonly Label _countLabel;
        private readonly SectionCard _jobCard;

        /// <summary>
        /// True while RefreshAsync is running. It makes overlapping refresh requests return at
        /// once, and it keeps the printer buttons disabled until the refresh ends.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Bumped by every LoadJobsForSelection call so that a job load can tell, after its await,
        /// whether a newer load has started since.
        /// </summary>
        private int _jobLoadVersion;
        private readonly ContextMenuStrip _printerMenu = new ContextMenuStrip();
        private readonly ContextMenuStrip _jobMenu = new ContextMenuStrip();
        private IReadOnlyList<PrinterInfo> _printers = new PrinterInfo[0];

        public PrintersPage(IShellHost shell)
        {
            _shell = shell;
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = new Padding(16, 12, 16, 12);

            CardPanel toolbar = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };

            SectionCard printerCard = new SectionCard("本机打印机") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            _jobCard = new SectionCard("打印任务") { Dock = DockStyle.Fill, Margin = Padding.Empty };

            _refreshButton = UiKit.Button("刷新列表", ButtonKind.Secondary, 96, 34);
            _defaultButton = UiKit.Button("设为默认", ButtonKind.Secondary, 92, 34);
            _testButton = UiKit.Button("打印测试页", ButtonKind.Secondary, 104, 34);
            _queueButton = UiKit.Button("查看队列", ButtonKind.Secondary, 92, 34);
            _propertiesButton = UiKit.Button("属性", ButtonKind.Secondary, 72, 34);
            _deleteButton = UiKit.Button("删除打印机", ButtonKind.Danger, 100, 34);
            _devicesButton = UiKit.Button("设备和打印机", ButtonKind.Secondary, 112, 34);
            _driversButton = UiKit.Button("已装驱动/端口", ButtonKind.Secondary, 116, 34);

            FlowLayoutPanel toolbarButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                BackColor = Color.White,
                Padding = new Padding(14, 11, 14, 10)
            };
            toolbarButtons.Controls.AddRange(new Control[]
            {
                _refreshButton, _defaultButton, _testButton, _queueButton, _propertiesButton, _deleteButton,
                _devicesButton, _driversButton
            });
            toolbar.Controls.Add(toolbarButtons);

            _countLabel = UiKit.Caption(string.Empty);
            printerCard.AddHeaderControl(_countLabel, new Padding(8, 0, 0, 0));
            _printerList = UiKit.CreateList(
                ("打印机名称", 280), ("驱动程序", 210), ("端口", 130), ("连接", 56), ("共享", 96), ("状态", 120), ("任务", 52));
            _printerList.Dock = DockStyle.Fill;
            printerCard.Content.Controls.Add(_printerList);

            _cancelJobButton = UiKit.Button("取消所选任务", ButtonKind.Secondary, 116, 26, 8.4F);
            _purgeButton = UiKit.Button("清空此队列", ButtonKind.Secondary, 104, 26, 8.4F);
            _cancelJobButton.Enabled = false;
            _purgeButton.Enabled = false;
            FlowLayoutPanel jobActions = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = Padding.Empty
            };
            jobActions.Controls.AddRange(new Control[] { _cancelJobButton, _purgeButton });
            _jobCard.AddHeaderControl(jobActions, new Padding(8, 0, 0, 0));
            _jobList = UiKit.CreateList(
                ("文档名称", 260), ("状态", 120), ("页数", 60), ("所有者", 120), ("大小", 88), ("提交时间", 120));
            _jobList.Dock = DockStyle.Fill;
            _jobCard.Content.Controls.Add(_jobList);

            // Three rows: a fixed 58-pixel toolbar, the printer card taking all remaining height,
            // and a fixed 214-pixel job card at the bottom.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Theme.Background,
                Margin = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 214F));
            layout.Controls.Add(toolbar, 0, 0);
            layout.Controls.Add(printerCard, 0, 1);
            layout.Controls.Add(_jobCard, 0, 2);
            Controls.Add(layout);

            // Menus and handlers are attached only after every control they reference has been
            // assigned in the constructor.
            BuildMenus();
            WireEvents();

            // The first printer read happens when the control is loaded, not at construction.
            Load += async (_, __) => await RefreshAsync();
        }

        /// <summary>
        /// Re-reads printers each time the page becomes active. The call returns as soon as
        /// RefreshAsync reaches its first await, and it does nothing if a refresh is already
        /// running.
        /// </summary>
        public void OnActivated() => RefreshAsync();

        private void BuildMenus()
        {
            // Menu items call the same methods as the toolbar buttons, so both paths share the
            // null-selection checks inside those methods.
            _printerMenu.Items.Add("设为默认打印机", null, (_, __) => SetDefault());
            _printerMenu.Items.Add("打印测试页", null, (_, __) => PrintTestPage());
            _printerMenu.Items.Add("查看打印队列", null, (_, __) => OpenQueue());
            _printerMenu.Items.Add("打印机属性", null, (_, __) => OpenProperties());
            _printerMenu.Items.Add(new ToolStripSeparator());
            _printerMenu.Items.Add("复制打印机名称", null, (_, __) => CopyPrinterName());
            _printerMenu.Items.Add(new ToolStripSeparator());
            _printerMenu.Items.Add("删除打印机", null, (_, __) => DeletePrinter());

            _jobMenu.Items.Add("取消此打印任务", null, (_, __) => CancelSelectedJob());
            _jobMenu.Items.Add("刷新任务列表", null, (_, __) => LoadJobsForSelection());
        }

        private void WireEvents()
        {
            _refreshButton.Click += async (_, __) => await RefreshAsync();
            _defaultButton.Click += (_, __) => SetDefault();
            _testButton.Click += (_, __) => PrintTestPage();
            _queueButton.Click += (_, __) => OpenQueue();
            _propertiesButton.Click += (_, __) => OpenProperties();
            _deleteButton.Click += (_, __) => DeletePrinter();
            _devicesButton.Click += (_, __) => ShellRunner.Open("control.exe", "/name Microsoft.DevicesAndPrinters");
            // The drivers dialog is modal and owned by the containing form, and the using block
            // disposes it once it closes.
            _driversButton.Click += (_, __) => { using (var form = new PrinterDriversForm()) form.ShowDialog(FindForm()); };

            // A new printer selection reloads its jobs and re-evaluates which buttons apply.
            _printerList.SelectedIndexChanged += (_, __) => { LoadJobsForSelection(); UpdateButtons(); };
            _printerList.DoubleClick += (_, __) => OpenQueue();
            _printerList.MouseUp += (_, e) =>
            {
                // The context menu opens only when a printer row is selected, so its actions
                // always have a target.
                if (e.Button == MouseButtons.Right && _printerList.SelectedItems.Count > 0)
                {
                    _printerMenu.Show(_printerList, e.Location);
                }
            };

            _jobList.SelectedIndexChanged += (_, __) => UpdateButtons();
            _jobList.MouseUp += (_, e) =>
            {
                if (e.Button == MouseButtons.Right && _jobList.SelectedItems.Count > 0)
                {
                    _jobMenu.Show(_jobList, e.Location);
                }
            };
            // Double-clicking a job goes through the same confirmation prompt as the cancel
            // button.
            _jobList.DoubleClick += (_, __) => CancelSelectedJob();
            _cancelJobButton.Click += (_, __) => CancelSelectedJob();
            _purgeButton.Click += (_, __) => PurgeSelectedPrinter();
        }

        private PrinterInfo SelectedPrinter
        {
            // Each row stores its PrinterInfo in Tag, so the selected printer is read from the
            // object rather than from the displayed text, which may carry a star prefix.
            get { return _printerList.SelectedItems.Count > 0 ? _printerList.SelectedItems[0].Tag as PrinterInfo : null; }
        }

        private PrintJobInfo SelectedJob
        {
            get { return _jobList.SelectedItems.Count > 0 ? _jobList.SelectedItems[0].Tag as PrintJobInfo : null; }
        }

        private async Task RefreshAsync()
        {
            if (_loading) return;
            _loading = true;
            SetButtonsEnabled(false);
            _shell.SetStatus("正在读取本机打印机…");

            // The name is captured before the list is cleared and rebuilt, so the same printer can
            // be selected again afterwards.
            string selectedName = SelectedPrinter == null ? null : SelectedPrinter.Name;
            try
            {
                // The printer query runs on a worker thread. The code after the await, which
                // touches the controls, runs back on the UI thread.
                IReadOnlyList<PrinterInfo> printers = await Task.Run(() => PrinterApi.GetPrinters());
                _printers = printers;

                _printerList.BeginUpdate();
                _printerList.Items.Clear();
                foreach (PrinterInfo printer in printers)
                {
                    // The default printer gets a "★ " prefix in the name column only. Tag keeps
                    // the plain PrinterInfo.
                    string name = (printer.IsDefault ? "★ " : string.Empty) + printer.Name;
                    ListViewItem item = new ListViewItem(new[]
                    {
                        name,
                        printer.DriverName,
                        printer.PortName,
                        printer.ConnectionText,
                        printer.ShareText,
                        printer.IsOffline ? "离线 / " + printer.StatusText : printer.StatusText,
                        printer.JobCount.ToString()
                    }) { Tag = printer, UseItemStyleForSubItems = false };
                    if (printer.IsDefault)
                    {
                        item.Font = Theme.UiFont(9F, FontStyle.Bold);
                    }

                    // Offline overrides any status-derived colour. Subitem 5 is the status column
                    // and subitem 6 is the job-count column, which turns to the warning colour
                    // when jobs are queued.
                    Color statusColor = printer.IsOffline ? Theme.Danger : Theme.StatusColor(printer.StatusText);
                    item.SubItems[5].ForeColor = statusColor;
                    if (printer.JobCount > 0)
                    {
                        item.SubItems[6].ForeColor = Theme.Warning;
                    }

                    _printerList.Items.Add(item);
                }
                _printerList.EndUpdate();
                UiKit.FitColumns(_printerList);

                // With no printers the label shows a hint instead of the count. Otherwise it names
                // the first printer flagged as default, or a "not set" text when none is flagged.
                _countLabel.Text = printers.Count == 0
                    ? "没有检测到打印机，请确认打印服务已启动"
                    : string.Format("共 {0} 台 · 默认：", printers.Count) + (printers.FirstOrDefault(p => p.IsDefault)?.Name ?? "未设置")
                      + " · 双击可打开打印队列";

                // 恢复原有选中项
                if (!string.IsNullOrEmpty(selectedName))
                {
                    // The previously selected name is matched case-insensitively. If that printer
                    // no longer exists, nothing is selected, and the job list then shows the
                    // "select a printer" state.
                    foreach (ListViewItem item in _printerList.Items)
                    {
                        PrinterInfo info = item.Tag as PrinterInfo;
                        if (info != null && string.Equals(info.Name, selectedName, StringComparison.OrdinalIgnoreCase))
                        {
                            item.Selected = true;
                            item.Focused = true;
                            break;
                        }
                    }
                }
                else if (_printerList.Items.Count > 0)
                {
                    // With no earlier selection, such as on the first load, the first printer is
                    // selected, which in turn loads its jobs.
                    _printerList.Items[0].Selected = true;
                }

                _shell.SetStatus(printers.Count == 0 ? "未检测到打印机" : string.Format("已加载 {0} 台打印机", printers.Count));
            }
            catch (Exception exception)
            {
                // A failed read is logged with the full exception but shows only its message in
                // the status text. The list keeps whatever state it had reached.
                Logger.Error("读取打印机列表失败：" + exception);
                _shell.SetStatus("读取打印机列表失败：" + exception.Message);
            }
            finally
            {
                // Always runs, so a failed read still clears the guard and re-enables the buttons.
                // UpdateButtons must follow SetButtonsEnabled(true), because that call re-enables
                // only the refresh button.
                _loading = false;
                SetButtonsEnabled(true);
                UpdateButtons();
            }
        }

        /// <summary>
        /// async void so that it can be called from event handlers and menu items without being
        /// awaited. Failures are caught inside, and callers cannot await completion.
        /// </summary>
        private async void LoadJobsForSelection()
        {
            PrinterInfo printer = SelectedPrinter;
            // The version is taken before any early return, so clearing the selection also
            // invalidates any load still in flight.
            int version = ++_jobLoadVersion;
            if (printer == null)
            {
                _jobList.Items.Clear();
                _jobCard.Title = "打印任务（请在左侧选择一台打印机）";
                UpdateButtons();
                return;
            }

            _jobCard.Title = "打印任务 · " + printer.Name;
            // The old printer's jobs are cleared at once, so they are never shown under the new
            // printer's title while the read is pending.
            _jobList.Items.Clear();
            try
            {
                IReadOnlyList<PrintJobInfo> jobs = await Task.Run(() => PrinterApi.GetJobs(printer.Name));
                // Results are dropped if the control was disposed or a newer load began. For
                // example, select A (version 1), then B (version 2): A's jobs come back with 1 ≠ 2
                // and are discarded.
                if (IsDisposed || version != _jobLoadVersion) return;
                _jobList.BeginUpdate();
                // Cleared again after the await, because another completed load may have filled
                // the list in the meantime.
                _jobList.Items.Clear();
                foreach (PrintJobInfo job in jobs)
                {
                    // Status text containing "错误" (exact match) or "Error" (any case) marks the
                    // row in the danger colour.
                    Color color = (job.Status.Contains("错误", StringComparison.Ordinal) || job.Status.Contains("Error", StringComparison.OrdinalIgnoreCase)) ? Theme.Danger : Theme.Text;
                    UiKit.AddRow(_jobList, new[]
                    {
                        job.Document,
                        string.IsNullOrWhiteSpace(job.Status) ? "已排队" : job.Status,
                        job.Pages > 0 ? job.Pages.ToString() : "—",
                        job.Owner,
                        RepairService.FormatSize(job.Size),
                        job.Submitted == DateTime.MinValue ? "—" : job.Submitted.ToString("MM-dd HH:mm:ss")
                    }, color, job);
                }
                _jobList.EndUpdate();
                UiKit.FitColumns(_jobList);
                _jobCard.Title = string.Format("打印任务 · {0}（{1} 个）", printer.Name, jobs.Count);
            }
            catch (Exception exception)
            {
                Logger.Warn("读取打印任务失败：" + exception.Message);
                _jobCard.Title = "打印任务 · 读取失败";
            }
            finally
            {
                UpdateButtons();
            }
        }

        private void UpdateButtons()
        {
            // Printer actions need a selected printer and no refresh in progress. Cancel needs
            // only a selected job, while purge needs only a printer, since it clears the whole
            // queue.
            bool hasPrinter = SelectedPrinter != null && !_loading;
            bool hasJob = SelectedJob != null;
            _defaultButton.Enabled = hasPrinter;
            _testButton.Enabled = hasPrinter;
            _queueButton.Enabled = hasPrinter;
            _propertiesButton.Enabled = hasPrinter;
            _deleteButton.Enabled = hasPrinter;
            _cancelJobButton.Enabled = hasJob;
            _purgeButton.Enabled = hasPrinter;
        }

        /// <summary>
        /// Only disables the other buttons. Passing true restores just the refresh button and
        /// leaves the rest to UpdateButtons.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            _refreshButton.Enabled = enabled;
            if (!enabled)
            {
                _defaultButton.Enabled = false;
                _testButton.Enabled = false;
                _queueButton.Enabled = false;
                _propertiesButton.Enabled = false;
                _deleteButton.Enabled = false;
                _cancelJobButton.Enabled = false;
                _purgeButton.Enabled = false;
            }
        }

        private void SetDefault()
        {
            PrinterInfo printer = SelectedPrinter;
            if (printer == null) return;
            // The call runs synchronously on the UI thread. Afterwards the list is refreshed so
            // the star and the bold default row move to the new default.
            bool ok = PrinterApi.SetDefaultPrinter(printer.Name);
            Logger.Write(ok ? LogLevel.Info : LogLevel.Warning, (ok ? "已设置默认打印机：" : "设置默认打印机失败：") + printer.Name);
            _shell.SetStatus(ok ? "已设置默认打印机：" + printer.Name : "设置默认打印机失败");
            RefreshAsync();
        }

        private void PrintTestPage()
        {
            PrinterInfo printer = SelectedPrinter;
            if (printer == null) return;
            bool ok = PrinterApi.PrintTestPage(printer.Name);
            Logger.Info(string.Format("发送打印测试页：{0}（{1}）", printer.Name, ok));
            _shell.SetStatus(ok ? "已向“" + printer.Name + "”发送打印测试页" : "发送打印测试页失败：" + printer.Name);
        }

        private void OpenQueue()
        {
            PrinterInfo printer = SelectedPrinter;
            if (printer != null) PrinterApi.OpenPrinterQueue(printer.Name);
        }

        private void OpenProperties()
        {
            PrinterInfo printer = SelectedPrinter;
            if (printer != null) PrinterApi.OpenPrinterProperties(printer.Name);
        }

        private void CopyPrinterName()
        {
            PrinterInfo printer = SelectedPrinter;
            if (printer != null)
            {
                try
                {
                    // Clipboard failures are ignored, and in that case no status message is set.
                    Clipboard.SetText(printer.Name);
                    _shell.SetStatus("已复制打印机名称");
                }
                catch { }
            }
        }

        private void DeletePrinter()
        {
            PrinterInfo printer = SelectedPrinter;
            if (printer == null) return;
            // Deleting requires explicit confirmation. Any answer other than OK leaves the printer
            // untouched.
            if (MessageBox.Show("确定要删除打印机“" + printer.Name + "”吗？\n删除后需要重新添加，驱动不会被卸载。", "打印机工具箱",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }

            // The whole PrinterInfo is passed rather than just the name. The list is then
            // refreshed whether or not the delete succeeded.
            bool ok = PrinterApi.DeletePrinter(printer);
            Logger.Write(ok ? LogLevel.Info : LogLevel.Warning, (ok ? "已删除打印机：" : "删除打印机失败：") + printer.Name);
            _shell.SetStatus(ok ? "已删除打印机：" + printer.Name : "删除打印机失败，请确认权限");
            RefreshAsync();
        }

        private void CancelSelectedJob()
        {
            PrinterInfo printer = SelectedPrinter;
            PrintJobInfo job = SelectedJob;
            // Cancelling needs both the printer name and the job id, and the job id is only
            // meaningful within that printer's queue.
            if (printer == null || job == null) return;
            if (MessageBox.Show("取消打印任务“" + job.Document + "”？", "打印机工具箱",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            bool ok = PrinterApi.CancelJob(printer.Name, job.Id);
            Logger.Write(ok ? LogLevel.Info : LogLevel.Warning, string.Format("取消打印任务 #{0}（{1}）：{2}", job.Id, job.Document, ok ? "成功" : "失败"));
            _shell.SetStatus(ok ? "已取消打印任务" : "取消任务失败，可能需要重启打印服务");
            // Only the job list is reloaded. The printer list's job-count column is not refreshed
            // here.
            LoadJobsForSelection();
        }

        private void PurgeSelectedPrinter()
        {
            PrinterInfo printer = SelectedPrinter;
            if (printer == null) return;
            if (MessageBox.Show("清空“" + printer.Name + "”的全部打印任务？", "打印机工具箱",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            bool ok = PrinterApi.PurgeJobs(printer.Name);
            Logger.Write(ok ? LogLevel.Info : LogLevel.Warning, "清空打印队列 " + printer.Name + "：" + (ok ? "成功" : "失败"));
            _shell.SetStatus(ok ? "已清空打印队列" : "清空打印队列失败");
            // Jobs are reloaded for the emptied queue, and the printers are re-read so that the
            // job-count column reflects the purge.
            LoadJobsForSelection();
            RefreshAsync();
        }
    }
}
