/*
 * A Windows Forms page for diagnosing and repairing the print spooler, laid out in two columns: a
 * checkable list of repair steps on the left, and status tiles, quick-action buttons and a result
 * list on the right. Starting a repair fills the result list with one waiting row per selected
 * step. It then runs RepairService.Run on a worker thread, whose per-step callback is passed back
 * to the UI thread by ReportStep and UpdateStep and matched to rows by index. Service start, stop
 * and restart and queue clearing also run on worker threads. Each of these, like a repair run, is
 * wrapped in SetRunning(true/false) through the shared _running flag and ends with
 * RefreshDashboardAsync to redraw the tiles. The result rows and the result card title are also
 * the source of the text report that can be copied or saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterToolbox.Controls;
using PrinterToolbox.Services;

namespace PrinterToolbox
{
    /// <summary>打印机修复页：环境概览 + 分步修复 + 结果日志导出。</summary>
    internal sealed class RepairPage : UserControl, IActivatablePage
    {
        private readonly IShellHost _shell;
        private readonly ListView _stepList;
        private readonly ListView _resultList;
        /// <summary>
        /// Its Title is rewritten after each run to hold the summary counts, and BuildReport copies
        /// it into the report's closing section.
        /// </summary>
        private readonly SectionCard _resultCard;
        private readonly InfoTile _serviceTile = new InfoTile();
        private readonly InfoTile _queueTile = new InfoTile();
        private readonly InfoTile _printerTile = new InfoTile();
        private readonly ModernButton _runButton;
        private readonly ModernButton _cancelButton;
        private readonly ModernButton _refreshButton;
        private readonly ModernButton _startServiceButton;
        private readonly ModernButton _stopServiceButton;
        private readonly ModernButton _restartServiceButton;
        private readonly ModernButton _clearQueueButton;
        private readonly ModernButton _servicesButton;
        private readonly ModernButton _printServerButton;
        private readonly ModernButton _spoolFolderButton;
        private readonly ModernButton _copyReportButton;
        private readonly ModernButton _exportReportButton;

        /// <summary>
        /// Non-null only while a repair run is active; the stop button cancels through it, and
        /// RunSelectedAsync disposes and clears it in its finally block.
        /// </summary>
        private CancellationTokenSource _repairCts;
        private Stopwatch _repairStopwatch;
        /// <summary>
        /// Written only by SetRunning; it blocks re-entry into RunSelectedAsync and the bulk check
        /// buttons, and decides whether the refresh button is re-enabled after a dashboard refresh.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Builds every control before WireEvents runs, so each handler can refer to non-null
        /// button fields; the first status check waits for Load, when the control exists on screen.
        /// </summary>
        public RepairPage(IShellHost shell)
        {
            _shell = shell;
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = new Padding(16, 12, 16, 12);

            // ---- 修复项目列表（左栏） ----
            var stepCard = new SectionCard("修复项目（勾选后开始）") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0) };
            _stepList = UiKit.CreateList(("修复项目", 200), ("说明", 200));
            _stepList.CheckBoxes = true;
            _stepList.ShowItemToolTips = true;
            _stepList.Dock = DockStyle.Fill;
            UiKit.FitLastColumn(_stepList, 150);
            // Each definition becomes one list item whose Tag keeps the definition, so
            // SelectedSteps and SetRecommendedChecked can read it back; the initial check mark
            // follows Recommended.
            foreach (var step in RepairService.Definitions)
            {
                var item = new ListViewItem(new[] { step.Title, step.Description })
                {
                    Tag = step,
                    Checked = step.Recommended,
                    ToolTipText = step.Title + Environment.NewLine + step.Description
                };
                // Steps whose title contains this marker text, compared case-insensitively, are
                // drawn in the secondary text colour; all other steps use the normal text colour.
                item.ForeColor = step.Title.Contains("0x0000011b", StringComparison.OrdinalIgnoreCase) ? Theme.TextSecondary : Theme.Text;
                _stepList.Items.Add(item);
            }
            UiKit.FitColumns(_stepList);

            _runButton = UiKit.Button("开始修复所选", ButtonKind.Primary, 146, 40, 9.6f);
            _cancelButton = UiKit.Button("停止", ButtonKind.Secondary, 84, 40, 9.2f);
            // The stop button starts disabled and is only switched on by SetRunning(true).
            _cancelButton.Enabled = false;
            var runRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
            _runButton.Margin = new Padding(0, 0, 10, 0);
            runRow.Controls.Add(_runButton);
            runRow.Controls.Add(_cancelButton);

            var selectAllButton = UiKit.Button("全选", ButtonKind.Secondary, 70, 30, 8.6f);
            var clearAllButton = UiKit.Button("全不选", ButtonKind.Secondary, 78, 30, 8.6f);
            var recommendButton = UiKit.Button("恢复推荐项", ButtonKind.Secondary, 100, 30, 8.6f);
            var quickRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
            quickRow.Controls.AddRange(new Control[] { selectAllButton, clearAllButton, recommendButton });
            selectAllButton.Click += (_, __) => SetAllChecked(true);
            clearAllButton.Click += (_, __) => SetAllChecked(false);
            recommendButton.Click += (_, __) => SetRecommendedChecked();

            var actionPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.White, Margin = Padding.Empty, Padding = new Padding(0, 4, 0, 0) };
            actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actionPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            actionPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            actionPanel.Controls.Add(runRow, 0, 0);
            actionPanel.Controls.Add(quickRow, 0, 1);

            var stepLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.White, Margin = Padding.Empty };
            stepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            stepLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Fixed at 92 so the action panel fits its two rows of 48 and 38 plus its 4-pixel top
            // padding, 90 in all; the step list takes the remaining height.
            stepLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            stepLayout.Controls.Add(_stepList, 0, 0);
            stepLayout.Controls.Add(actionPanel, 0, 1);
            stepCard.Content.Controls.Add(stepLayout);

            // ---- 环境概览 + 常用操作（右栏上） ----
            var tilesCard = new SectionCard("当前状态") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            _serviceTile.Caption = "打印服务（Spooler）";
            _queueTile.Caption = "后台打印文件";
            _printerTile.Caption = "已安装打印机";
            tilesCard.Content.Controls.Add(_serviceTile);
            tilesCard.Content.Controls.Add(_queueTile);
            tilesCard.Content.Controls.Add(_printerTile);
            // The three tiles are placed by hand on each resize instead of by a layout panel; see
            // LayoutTiles.
            tilesCard.Content.Resize += (_, __) => LayoutTiles(tilesCard.Content);

            var actionsCard = new SectionCard("常用操作") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            _refreshButton = UiKit.Button("检测状态", ButtonKind.Secondary, 90, 32, 8.8f);
            _startServiceButton = UiKit.Button("启动服务", ButtonKind.Secondary, 90, 32, 8.8f);
            _stopServiceButton = UiKit.Button("停止服务", ButtonKind.Secondary, 90, 32, 8.8f);
            _restartServiceButton = UiKit.Button("重启服务", ButtonKind.Secondary, 90, 32, 8.8f);
            _clearQueueButton = UiKit.Button("清除打印任务", ButtonKind.Secondary, 110, 32, 8.8f);
            _servicesButton = UiKit.Button("服务管理器", ButtonKind.Secondary, 100, 32, 8.8f);
            _printServerButton = UiKit.Button("打印服务器属性", ButtonKind.Secondary, 118, 32, 8.8f);
            _spoolFolderButton = UiKit.Button("后台目录", ButtonKind.Secondary, 90, 32, 8.8f);
            var actionFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = Color.White, Margin = Padding.Empty, Padding = new Padding(0, 2, 0, 0) };
            actionFlow.Controls.AddRange(new Control[] { _refreshButton, _startServiceButton, _stopServiceButton, _restartServiceButton, _clearQueueButton, _servicesButton, _printServerButton, _spoolFolderButton });
            actionsCard.Content.Controls.Add(actionFlow);

            // ---- 修复结果（右栏下） ----
            _resultCard = new SectionCard("修复过程与结果") { Dock = DockStyle.Fill, Margin = Padding.Empty };
            _copyReportButton = UiKit.Button("复制报告", ButtonKind.Secondary, 78, 26, 8.4f);
            _exportReportButton = UiKit.Button("导出报告", ButtonKind.Secondary, 78, 26, 8.4f);
            _resultCard.AddHeaderControl(_copyReportButton, new Padding(6, 0, 0, 0));
            _resultCard.AddHeaderControl(_exportReportButton, new Padding(6, 0, 0, 0));
            _resultList = UiKit.CreateList(("步骤", 168), ("结果", 56), ("耗时", 54), ("说明", 200));
            _resultList.Dock = DockStyle.Fill;
            UiKit.FitLastColumn(_resultList, 140);
            _resultCard.Content.Controls.Add(_resultList);

            var rightLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Background, Margin = Padding.Empty };
            rightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The status card and the actions card keep fixed heights of 152 and 124; the result
            // card absorbs any change in window height.
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 152));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 124));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rightLayout.Controls.Add(tilesCard, 0, 0);
            rightLayout.Controls.Add(actionsCard, 0, 1);
            rightLayout.Controls.Add(_resultCard, 0, 2);

            var mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Background, Margin = Padding.Empty };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            mainLayout.Controls.Add(stepCard, 0, 0);
            mainLayout.Controls.Add(rightLayout, 1, 0);
            Controls.Add(mainLayout);

            WireEvents();
            // The handler awaits the refresh; failures are caught and reported inside
            // RefreshDashboardAsync itself.
            Load += async (_, __) => await RefreshDashboardAsync();
        }

        /// <summary>
        /// Refreshes the tiles each time the shell switches back to this page; the returned task is
        /// not awaited, so the call returns at the refresh's first await.
        /// </summary>
        public void OnActivated()
        {
            // 切回本页时刷新一次状态
            RefreshDashboardAsync();
        }

        #region 事件与布局

        private void WireEvents()
        {
            _runButton.Click += async (_, __) => await RunSelectedAsync();
            _cancelButton.Click += (_, __) =>
            {
                // The field is read once into a local and checked for null, so clicking when no
                // repair run is active does nothing.
                var cts = _repairCts;
                if (cts != null) cts.Cancel();
            };
            _refreshButton.Click += async (_, __) => await RefreshDashboardAsync();
            _startServiceButton.Click += async (_, __) => await StartServiceAsync();
            _stopServiceButton.Click += async (_, __) => await StopServiceAsync();
            _restartServiceButton.Click += async (_, __) => await RestartServiceAsync();
            _clearQueueButton.Click += async (_, __) => await ClearPrintTasksAsync();
            _servicesButton.Click += (_, __) => ShellRunner.Open("services.msc");
            _printServerButton.Click += (_, __) => ShellRunner.PrintUi("/s /t2");
            _spoolFolderButton.Click += (_, __) =>
            {
                // Tries to create the spool directory so there is something to open, ignoring any
                // failure (for example missing rights) and still attempting to open the path.
                try { Directory.CreateDirectory(SpoolerService.SpoolDirectory); } catch { }
                ShellRunner.Open(SpoolerService.SpoolDirectory);
            };
            _copyReportButton.Click += (_, __) => CopyReport();
            _exportReportButton.Click += (_, __) => ExportReport();
        }

        /// <summary>
        /// Splits the card width into three equal tiles with four 16-pixel gaps (64 in total), with
        /// a minimum tile size of 120 by 60. Example: width 460 gives (460-64)/3 = 132, so the
        /// tiles start at x = 16, 164 and 312, and the last one ends at 444, leaving 16 on the
        /// right.
        /// </summary>
        private void LayoutTiles(Control card)
        {
            int tileW = Math.Max(120, (card.ClientSize.Width - 64) / 3);
            int tileH = Math.Max(60, card.ClientSize.Height - 4);
            _serviceTile.SetBounds(16, 2, tileW, tileH);
            _queueTile.SetBounds(32 + tileW, 2, tileW, tileH);
            _printerTile.SetBounds(48 + tileW * 2, 2, tileW, tileH);
        }

        #endregion

        #region 修复流程

        /// <summary>
        /// Returns the checked steps in list order, which is the RepairService.Definitions order;
        /// items whose Tag is not a definition are skipped. Result rows are later created in this
        /// same order, so callback indexes line up with them.
        /// </summary>
        private List<RepairStepDefinition> SelectedSteps()
        {
            var list = new List<RepairStepDefinition>();
            foreach (ListViewItem item in _stepList.Items)
            {
                if (!item.Checked) continue;
                var step = item.Tag as RepairStepDefinition;
                if (step != null) list.Add(step);
            }
            return list;
        }

        private void SetAllChecked(bool value)
        {
            // Ignored during an operation, when the list itself is disabled as well.
            if (_running) return;
            foreach (ListViewItem item in _stepList.Items) item.Checked = value;
        }

        /// <summary>
        /// Resets every check mark to the definition's Recommended flag, undoing any manual
        /// choices.
        /// </summary>
        private void SetRecommendedChecked()
        {
            if (_running) return;
            foreach (ListViewItem item in _stepList.Items)
            {
                var step = item.Tag as RepairStepDefinition;
                if (step != null) item.Checked = step.Recommended;
            }
        }

        /// <summary>
        /// Confirms the selection with the user, seeds the result rows, and runs the steps on a
        /// worker thread. It ends in exactly one of three outcomes: completed, stopped by the user,
        /// or failed with an exception. In every case the finally block releases the token source,
        /// unlocks the UI and refreshes the dashboard.
        /// </summary>
        private async Task RunSelectedAsync()
        {
            if (_running) return;
            var selected = SelectedSteps();
            if (selected.Count == 0)
            {
                MessageBox.Show("请至少勾选一个修复项目。", "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only the step ids stop, clean and jobs add the warning that the spooler will be
            // stopped and queued documents deleted.
            bool touchService = selected.Any(step => step.Id == "stop" || step.Id == "clean" || step.Id == "jobs");
            // Lists at most six titles; with 8 steps selected, the first six titles are joined
            // with "、" and " 等" is appended.
            string titles = string.Join("、", selected.Take(6).Select(step => step.Title)) + (selected.Count > 6 ? " 等" : string.Empty);
            string warning = touchService ? "\n\n注意：所选步骤会停止打印服务，并清除正在打印和排队中的文档。" : string.Empty;
            if (MessageBox.Show("将按顺序执行 " + selected.Count + " 个修复项：\n" + titles + warning + "\n\n是否开始？",
                "打印机工具箱", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            SetRunning(true);
            // Row i is created for selected[i], and the progress callback reports that same i, so
            // UpdateStep can find a step's row by index alone.
            _resultList.Items.Clear();
            _resultList.BeginUpdate();
            for (int i = 0; i < selected.Count; i++)
            {
                UiKit.AddRow(_resultList,
                    new[] { selected[i].Title, "等待中", string.Empty, string.Empty },
                    Theme.TextMuted);
            }
            _resultList.EndUpdate();
            UiKit.FitColumns(_resultList);
            _resultCard.Title = "修复过程与结果（共 " + selected.Count + " 项）";
            _shell.SetStatus("正在执行打印机修复…");
            Logger.Info("开始修复：" + string.Join("、", selected.Select(step => step.Title)));

            // A fresh token source is created for each run; its token goes both to Task.Run and to
            // RepairService.Run.
            _repairCts = new CancellationTokenSource();
            _repairStopwatch = Stopwatch.StartNew();
            var token = _repairCts.Token;

            // These counters are incremented on the worker thread inside the callback, using
            // Interlocked, and read on the UI thread only after the await completes.
            int success = 0, warningCount = 0, failed = 0, skipped = 0;
            try
            {
                await Task.Run(() =>
                {
                    RepairService.Run(
                        selected,
                        (index, state, detail, elapsed) =>
                        {
                            // Only terminal states are counted; Running reports just update the
                            // row.
                            switch (state)
                            {
                                case StepState.Success: Interlocked.Increment(ref success); break;
                                case StepState.Warning: Interlocked.Increment(ref warningCount); break;
                                case StepState.Failed: Interlocked.Increment(ref failed); break;
                                case StepState.Skipped: Interlocked.Increment(ref skipped); break;
                            }
                            ReportStep(index, state, detail, elapsed);
                        },
                        token);
                }, token);
                // Example: 3 successes, 1 warning and 0 failures in 12.34 s produce a title ending
                // in "用时 12.3s" and a status line reporting 3 successes and 1 warning.
                _repairStopwatch.Stop();
                _resultCard.Title = string.Format("修复完成：成功 {0} · 注意 {1} · 失败 {2} · 用时 {3:0.0}s",
                    success, warningCount, failed, _repairStopwatch.Elapsed.TotalSeconds);
                _shell.SetStatus(failed > 0
                    ? string.Format("修复完成，有 {0} 项失败，详情见右侧说明", failed)
                    : string.Format("修复完成：成功 {0} 项，注意 {1} 项", success, warningCount));
            }
            catch (OperationCanceledException)
            {
                _repairStopwatch.Stop();
                // Rows still waiting or running are relabelled as skipped, and every other row
                // counts as finished. Example: 5 rows with 2 completed give finished = 2 and
                // skipped = 3.
                int finished = 0;
                foreach (ListViewItem item in _resultList.Items)
                {
                    var state = item.SubItems[1].Text;
                    if (state == "等待中" || state == "进行中")
                    {
                        item.SubItems[1].Text = "已跳过";
                        item.SubItems[1].ForeColor = Theme.TextMuted;
                        // A detail already written by a step that was running is kept; only blank
                        // details get the stopped note.
                        if (item.SubItems[3].Text.Length == 0) item.SubItems[3].Text = "已停止，未执行";
                    }
                    else finished++;
                }
                skipped = _resultList.Items.Count - finished;
                _resultCard.Title = string.Format("修复已停止：已完成 {0} 项，跳过 {1} 项", finished, Math.Max(0, skipped));
                _shell.SetStatus("修复已停止");
                Logger.Warn("用户停止了修复流程");
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full but shown to the user with its message
                // only.
                _repairStopwatch.Stop();
                _resultCard.Title = "修复过程中出现异常";
                _shell.SetStatus("修复失败：" + ex.Message);
                Logger.Error("修复失败：" + ex);
                MessageBox.Show("修复过程中出现异常：\n\n" + ex.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Clearing _repairCts makes the stop button a no-op again. SetRunning(false) must
                // run before the refresh, because RefreshDashboardAsync re-enables its button from
                // !_running.
                _repairCts.Dispose();
                _repairCts = null;
                _repairStopwatch = null;
                SetRunning(false);
                await RefreshDashboardAsync();
            }
        }

        /// <summary>
        /// Called on the worker thread for every step update. BeginInvoke posts the update without
        /// waiting, so the worker is never blocked by the UI. If the control is torn down between
        /// the check and the call, the exception is swallowed and that update is dropped.
        /// </summary>
        private void ReportStep(int index, StepState state, string detail, TimeSpan elapsed)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(() => UpdateStep(index, state, detail, elapsed)));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Runs on the UI thread; an index outside the current rows, for example after the list was
        /// cleared, is ignored. Each state maps to a fixed label and colour, and unknown states
        /// fall back to waiting.
        /// </summary>
        private void UpdateStep(int index, StepState state, string detail, TimeSpan elapsed)
        {
            if (index < 0 || index >= _resultList.Items.Count) return;
            var item = _resultList.Items[index];
            string label;
            Color color;
            switch (state)
            {
                case StepState.Running: label = "进行中"; color = Theme.Primary; break;
                case StepState.Success: label = "成功"; color = Theme.Success; break;
                case StepState.Warning: label = "注意"; color = Theme.Warning; break;
                case StepState.Failed: label = "失败"; color = Theme.Danger; break;
                case StepState.Skipped: label = "已跳过"; color = Theme.TextMuted; break;
                default: label = "等待中"; color = Theme.TextMuted; break;
            }
            // Per-column colours only take effect once the item's own style no longer applies to
            // all its subitems.
            item.UseItemStyleForSubItems = false;
            item.SubItems[1].Text = label;
            item.SubItems[1].ForeColor = color;
            // A zero or negative elapsed time leaves the column blank; 1.26 s is shown as "1.3s".
            item.SubItems[2].Text = elapsed > TimeSpan.Zero ? string.Format("{0:0.0}s", elapsed.TotalSeconds) : string.Empty;
            item.SubItems[2].ForeColor = Theme.TextMuted;
            item.SubItems[3].Text = detail;
            item.SubItems[3].ForeColor = state == StepState.Failed ? Theme.Danger : Theme.TextSecondary;
            // Scrolls the list so the row being updated stays in view as steps progress.
            item.EnsureVisible();
        }

        #endregion

        #region 环境概览

        /// <summary>
        /// Reads the service status, spool files, printer list and default printer on a worker
        /// thread, and returns them as one anonymous object so the tiles are updated together on
        /// the UI thread after the await. The job total is the sum of JobCount over all printers.
        /// </summary>
        private async Task RefreshDashboardAsync()
        {
            _refreshButton.Enabled = false;
            _shell.SetStatus("正在检测打印环境…");
            try
            {
                var state = await Task.Run(() =>
                {
                    var service = SpoolerService.GetStatus();
                    var queue = SpoolerService.GetQueueFiles();
                    var printers = PrinterApi.GetPrinters();
                    string defaultPrinter = PrinterApi.GetDefaultPrinterName();
                    int jobs = 0;
                    foreach (var printer in printers) jobs += printer.JobCount;
                    return new { Service = service, Queue = queue, PrinterCount = printers.Count, DefaultPrinter = defaultPrinter, Jobs = jobs };
                });

                _serviceTile.Value = state.Service.Summary;
                _serviceTile.Detail = "启动类型：" + state.Service.StartModeText;
                _serviceTile.ValueColor = state.Service.Running ? Theme.Success : Theme.Danger;
                _serviceTile.Accent = state.Service.Running ? Theme.Success : Theme.Danger;

                // An empty spool folder shows as idle with a success accent. Otherwise the tile
                // shows the file count in the warning colour, with the total size from FormatSize
                // and the job count underneath.
                _queueTile.Value = state.Queue.count == 0 ? "0 个文件" : state.Queue.count + " 个文件";
                _queueTile.Detail = state.Queue.count == 0
                    ? "后台打印队列空闲"
                    : RepairService.FormatSize(state.Queue.bytes) + " · 任务 " + state.Jobs + " 个";
                _queueTile.ValueColor = state.Queue.count == 0 ? Theme.Text : Theme.Warning;
                _queueTile.Accent = state.Queue.count == 0 ? Theme.Success : Theme.Warning;

                _printerTile.Value = state.PrinterCount + " 台";
                // A blank or whitespace default printer name is reported as no default printer
                // set.
                _printerTile.Detail = string.IsNullOrWhiteSpace(state.DefaultPrinter) ? "未设置默认打印机" : "默认：" + state.DefaultPrinter;
                _printerTile.ValueColor = Theme.Text;
                _printerTile.Accent = Theme.Primary;

                _shell.SetStatus(state.Service.Running
                    ? string.Format("打印服务运行中 · 打印机 {0} 台 · 后台文件 {1} 个", state.PrinterCount, state.Queue.count)
                    : "打印服务未运行，可勾选推荐项后开始修复");
            }
            catch (Exception ex)
            {
                // On failure the tiles keep their previous values; the error is only logged and
                // shown in the status bar.
                Logger.Error("检测打印环境失败：" + ex.Message);
                _shell.SetStatus("检测失败：" + ex.Message);
            }
            finally
            {
                // The refresh button is re-enabled only when no operation holds _running, since a
                // refresh can overlap a running operation when triggered by OnActivated.
                _refreshButton.Enabled = !_running;
            }
        }

        #endregion

        #region 常用操作

        /// <summary>
        /// TryStart and WaitForState are chained with &amp;&amp;, so the wait only happens if the
        /// start request succeeded. The message shown therefore comes from whichever call ran last,
        /// with a wait limit of 20000.
        /// </summary>
        private async Task StartServiceAsync()
        {
            SetRunning(true);
            _shell.SetStatus("正在启动打印服务…");
            try
            {
                var result = await Task.Run(() =>
                {
                    string message;
                    bool ok = SpoolerService.TryStart(out message) && SpoolerService.WaitForState(true, 20000, out message);
                    return new { Ok = ok, Message = message };
                });
                Logger.Write(result.Ok ? LogLevel.Success : LogLevel.Error, "启动打印服务：" + result.Message);
                _shell.SetStatus(result.Message);
                if (!result.Ok) MessageBox.Show(result.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error("启动打印服务失败：" + ex.Message);
                _shell.SetStatus("启动打印服务失败：" + ex.Message);
            }
            finally
            {
                SetRunning(false);
                await RefreshDashboardAsync();
            }
        }

        private async Task StopServiceAsync()
        {
            // Asks for confirmation before anything is locked; cancelling leaves the page
            // untouched.
            if (MessageBox.Show("停止打印服务会中断当前所有打印任务，是否继续？", "打印机工具箱",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            SetRunning(true);
            _shell.SetStatus("正在停止打印服务…");
            try
            {
                var result = await Task.Run(() =>
                {
                    string message;
                    // Same chain as starting, but waits for the stopped state.
                    bool ok = SpoolerService.TryStop(out message) && SpoolerService.WaitForState(false, 20000, out message);
                    return new { Ok = ok, Message = message };
                });
                Logger.Write(result.Ok ? LogLevel.Success : LogLevel.Error, "停止打印服务：" + result.Message);
                _shell.SetStatus(result.Message);
                if (!result.Ok) MessageBox.Show(result.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error("停止打印服务失败：" + ex.Message);
                _shell.SetStatus("停止打印服务失败：" + ex.Message);
            }
            finally
            {
                SetRunning(false);
                await RefreshDashboardAsync();
            }
        }

        /// <summary>
        /// Stops the service only if it is running, and the results of that stop and its wait
        /// (limit 15000) are not used. Success depends only on the following start and wait, and
        /// their message overwrites the stop message. Unlike start and stop, a failure here
        /// produces a log entry and a status line but no message box.
        /// </summary>
        private async Task RestartServiceAsync()
        {
            SetRunning(true);
            _shell.SetStatus("正在重启打印服务…");
            try
            {
                var result = await Task.Run(() =>
                {
                    string message;
                    if (SpoolerService.GetStatus().Running)
                    {
                        SpoolerService.TryStop(out message);
                        SpoolerService.WaitForState(false, 15000, out message);
                    }
                    bool ok = SpoolerService.TryStart(out message) && SpoolerService.WaitForState(true, 20000, out message);
                    return new { Ok = ok, Message = message };
                });
                Logger.Write(result.Ok ? LogLevel.Success : LogLevel.Error, "重启打印服务：" + result.Message);
                _shell.SetStatus(result.Message);
            }
            catch (Exception ex)
            {
                Logger.Error("重启打印服务失败：" + ex.Message);
                _shell.SetStatus("重启打印服务失败：" + ex.Message);
            }
            finally
            {
                SetRunning(false);
                await RefreshDashboardAsync();
            }
        }

        /// <summary>
        /// After confirmation, runs SpoolerService.ClearPrintQueue on a worker thread. Remaining is
        /// the number of files left afterwards: zero logs success, while any leftover logs a
        /// warning and shows a box suggesting a retry or a reboot.
        /// </summary>
        private async Task ClearPrintTasksAsync()
        {
            if (MessageBox.Show(
                    "将停止打印服务并强制删除所有后台打印文件（正在打印和排队的文档会被清除）。\n\n" +
                    "适用于“打印任务删不掉、必须重启电脑”的情况，处理完成后无需重启。是否继续？",
                    "打印机工具箱", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }

            SetRunning(true);
            _shell.SetStatus("正在清除打印任务…");
            try
            {
                var result = await Task.Run(() => SpoolerService.ClearPrintQueue());
                Logger.Write(result.Remaining == 0 ? LogLevel.Success : LogLevel.Warning, "清除打印任务：" + result.Message);
                _shell.SetStatus(result.Message);
                if (result.Remaining > 0)
                {
                    MessageBox.Show(result.Message + "\n\n可稍后重试，或重启电脑后再清除。",
                        "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("清除打印任务失败：" + ex.Message);
                _shell.SetStatus("清除打印任务失败：" + ex.Message);
            }
            finally
            {
                SetRunning(false);
                await RefreshDashboardAsync();
            }
        }

        /// <summary>
        /// The single place that locks and unlocks the page for long operations. The stop button is
        /// enabled during service actions too, but it only acts while _repairCts exists. The
        /// services, print-server, spool-folder and report buttons stay enabled throughout.
        /// </summary>
        private void SetRunning(bool running)
        {
            _running = running;
            _runButton.Enabled = !running;
            _cancelButton.Enabled = running;
            _refreshButton.Enabled = !running;
            _startServiceButton.Enabled = !running;
            _stopServiceButton.Enabled = !running;
            _restartServiceButton.Enabled = !running;
            _clearQueueButton.Enabled = !running;
            _stepList.Enabled = !running;
            Cursor = running ? Cursors.WaitCursor : Cursors.Default;
        }

        #endregion

        #region 报告

        /// <summary>
        /// Builds a plain-text report with a header (time, machine, system, elevation), one
        /// numbered line per result row in the form "n. title  [state]  time", each non-empty
        /// detail indented on the next line, then the result card title as the summary and a fixed
        /// closing line.
        /// </summary>
        private string BuildReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("打印机工具箱 - 修复报告");
            sb.AppendLine(string.Format("时间：{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now));
            sb.AppendLine("计算机：" + AppEnvironment.MachineName + "   系统：" + AppEnvironment.OsDescription);
            sb.AppendLine("权限：" + (AppEnvironment.IsElevated ? "管理员" : "普通用户"));
            sb.AppendLine(new string('-', 60));
            int index = 1;
            foreach (ListViewItem item in _resultList.Items)
            {
                sb.AppendLine(string.Format("{0}. {1}  [{2}]  {3}", index++, item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text));
                if (item.SubItems[3].Text.Length > 0) sb.AppendLine("   " + item.SubItems[3].Text);
            }
            sb.AppendLine(new string('-', 60));
            sb.AppendLine(_resultCard.Title);
            sb.AppendLine("版权：星河软件工作室");
            return sb.ToString();
        }

        /// <summary>
        /// With no result rows, only a status message is shown; a clipboard failure is reported in
        /// a message box instead of being thrown.
        /// </summary>
        private void CopyReport()
        {
            if (_resultList.Items.Count == 0)
            {
                _shell.SetStatus("还没有可复制的修复记录");
                return;
            }
            try
            {
                Clipboard.SetText(BuildReport());
                _shell.SetStatus("修复报告已复制到剪贴板");
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败：" + ex.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Suggests a timestamped file name in a writable download folder, and does nothing if the
        /// dialog is cancelled. The report is written with Encoding.UTF8, which puts a byte-order
        /// mark at the start of the file.
        /// </summary>
        private void ExportReport()
        {
            if (_resultList.Items.Count == 0)
            {
                _shell.SetStatus("还没有可导出的修复记录");
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "导出修复报告";
                dialog.Filter = "文本文件 (*.txt)|*.txt";
                dialog.FileName = string.Format("打印机修复报告_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
                dialog.InitialDirectory = AppEnvironment.GetWritableDownloadDirectory();
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    File.WriteAllText(dialog.FileName, BuildReport(), Encoding.UTF8);
                    Logger.Success("修复报告已导出：" + dialog.FileName);
                    _shell.SetStatus("修复报告已导出：" + dialog.FileName);
                    MessageBox.Show("修复报告已保存：\n\n" + dialog.FileName, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Logger.Error("导出修复报告失败：" + ex.Message);
                    MessageBox.Show("保存失败：" + ex.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        #endregion
    }
}
