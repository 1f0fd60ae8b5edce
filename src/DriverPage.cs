/*
 * Builds a printer-driver search and download panel on top of the shell's DriverClient. A keyword
 * search fills a paged result list. Selecting a row loads that driver's detail, cached by URL,
 * into the right-hand card. A chosen download option is resolved to a direct link, saved with live
 * progress into a writable download directory, and can then be run as an installer. Two busy flags
 * (_searching, _downloading) and three CancellationTokenSources keep overlapping clicks from
 * interfering. _keyword, _page and _totalPages remember the last successful search so the pager
 * can re-query it.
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

namespace PrinterToolbox {
    /// <summary>
    /// 驱动天空驱动下载：搜索打印机型号，浏览结果，查看详情与参数，选择系统版本并下载安装。
    /// </summary>
    sealed class DriverPage : UserControl {
        /// <summary>
        /// Source of status-bar text and of the DriverClient behind every network call on this
        /// page.
        /// </summary>
        readonly IShellHost _shell;

        // 搜索区
        readonly RoundedTextBox _searchBox = new RoundedTextBox();
        /// <summary>
        /// Index 1 is passed to the search as the sort-by-update flag; index 0, the default, means
        /// the other ordering.
        /// </summary>
        readonly FlatComboBox _sortCombo = new FlatComboBox();
        readonly ModernButton _searchButton;
        readonly ModernButton _localModelButton;
        /// <summary>
        /// Each row's Tag holds its DrvSearchResult, which the selection handler and OpenDetailPage
        /// read back.
        /// </summary>
        readonly ListView _results;
        readonly Label _resultCountLabel;
        readonly ModernButton _prevButton;
        readonly ModernButton _nextButton;
        readonly Label _pageLabel;

        // 详情区
        readonly Label _detailName;
        readonly Label _detailMeta;
        /// <summary>
        /// Both boxes are read-only output; their text is rewritten on every selection change.
        /// </summary>
        readonly TextBox _specBox;
        readonly TextBox _hwidBox;
        /// <summary>
        /// Each row's Tag holds a DrvDownloadOption; rows whose Tag is anything else cannot be
        /// downloaded.
        /// </summary>
        readonly ListView _downloadList;
        readonly ModernButton _downloadButton;
        readonly ModernButton _openPageButton;

        // 下载区
        readonly Label _downloadLabel;
        readonly Label _downloadPercent;
        readonly SlimProgressBar _progressBar;
        readonly ModernButton _cancelButton;
        readonly ModernButton _openFolderButton;
        readonly ModernButton _runButton;

        /// <summary>
        /// A fresh source is created for each search or detail load, and the previous one is
        /// disposed first.
        /// </summary>
        CancellationTokenSource _searchCts;
        CancellationTokenSource _detailCts;
        /// <summary>
        /// Cancelled only by the cancel button; the token is passed through link lookup and the
        /// file download.
        /// </summary>
        CancellationTokenSource _downloadCts;

        /// <summary>
        /// Keyed by the result's URL and kept for the control's lifetime; only successfully parsed
        /// details are stored, so a failed row is fetched again when it is reselected.
        /// </summary>
        readonly Dictionary<string, DrvDriverDetail> _detailCache = new Dictionary<string, DrvDriverDetail>();
        /// <summary>
        /// Null while a detail is loading or after it failed, so download and open-page actions
        /// never act on the previously shown driver.
        /// </summary>
        DrvDriverDetail _currentDetail;
        /// <summary>
        /// Keyword of the last search that returned, restored into the box by the pager so paging
        /// ignores unsubmitted edits.
        /// </summary>
        string _keyword = string.Empty;
        int _page = 1;
        /// <summary>
        /// Zero when the last search found nothing, which keeps the next-page button disabled.
        /// </summary>
        int _totalPages;
        /// <summary>
        /// Full path of the last completed download; failed or cancelled downloads leave it
        /// unchanged.
        /// </summary>
        string _lastDownload;
        /// <summary>
        /// Set for the whole duration of a search; extra search requests that arrive meanwhile are
        /// dropped, not queued.
        /// </summary>
        bool _searching;
        bool _downloading;

        /// <summary>
        /// Builds three stacked areas: search bar, results-plus-detail split, and download
        /// progress. Event wiring comes last so every handler refers to controls that already
        /// exist.
        /// </summary>
        public DriverPage(IShellHost shell) {
            _shell = shell;
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = new Padding(16, 12, 16, 12);

            // —— 搜索条 ——
            var searchCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            var searchTitle = UiKit.Caption("在驱动天空搜索打印机驱动", 9.4f, Theme.Text, true);
            searchTitle.Location = new Point(18, 12);

            _searchBox.SetPlaceholder("输入打印机型号，例如 HP LaserJet P1108 / LBP2900");
            _searchBox.Dock = DockStyle.Fill;
            _searchBox.Margin = new Padding(0, 0, 8, 0);

            _sortCombo.Items.Add("按人气");
            _sortCombo.Items.Add("按更新");
            _sortCombo.SelectedIndex = 0;
            _sortCombo.Dock = DockStyle.Fill;
            _sortCombo.Margin = new Padding(0, 2, 8, 3);

            _searchButton = UiKit.Button("搜索驱动", ButtonKind.Primary, 96, 34, 9.2f);
            _searchButton.Dock = DockStyle.Fill;
            _searchButton.Margin = new Padding(0, 2, 8, 3);

            _localModelButton = UiKit.Button("读取本机型号", ButtonKind.Secondary, 116, 34, 9.2f);
            _localModelButton.Dock = DockStyle.Fill;
            _localModelButton.Margin = new Padding(0, 2, 0, 3);

            // The text box takes all remaining width, and the combo and two buttons get fixed 92,
            // 104 and 116 pixel columns.
            var searchRow = new TableLayoutPanel {
                ColumnCount = 4, RowCount = 1, Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
            searchRow.Controls.Add(_searchBox, 0, 0);
            searchRow.Controls.Add(_sortCombo, 1, 0);
            searchRow.Controls.Add(_searchButton, 2, 0);
            searchRow.Controls.Add(_localModelButton, 3, 0);

            var searchInner = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                Padding = new Padding(18, 10, 18, 8), BackColor = Color.Transparent
            };
            searchInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            searchInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            searchInner.Controls.Add(searchTitle, 0, 0);
            searchInner.Controls.Add(searchRow, 0, 1);
            searchCard.Controls.Add(searchInner);

            // 结果区
            var resultsCard = new SectionCard("搜索结果") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0) };
            _resultCountLabel = UiKit.Caption("请输入型号后搜索，数据来自驱动天空", 8.5f, Theme.TextMuted);
            resultsCard.AddHeaderControl(_resultCountLabel, new Padding(8, 0, 0, 0));

            _results = UiKit.CreateList(("型号", 190), ("大小", 62), ("更新日期", 82), ("人气", 70), ("驱动类别", 110));
            _results.Dock = DockStyle.Fill;
            UiKit.FitLastColumn(_results, 100);

            _prevButton = UiKit.Button("上一页", ButtonKind.Secondary, 72, 28, 8.6f);
            _nextButton = UiKit.Button("下一页", ButtonKind.Secondary, 72, 28, 8.6f);
            _prevButton.Enabled = false;
            _nextButton.Enabled = false;
            _pageLabel = UiKit.Caption("—", 8.5f, Theme.TextMuted);
            _pageLabel.AutoSize = false;
            _pageLabel.Size = new Size(96, 22);
            _pageLabel.TextAlign = ContentAlignment.MiddleLeft;

            // The pager uses absolute positions instead of a layout panel.
            var pager = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Color.Transparent };
            pager.Controls.Add(_prevButton);
            pager.Controls.Add(_pageLabel);
            pager.Controls.Add(_nextButton);
            // Positions do not depend on the panel's size: the label sits at 78 (72-pixel button
            // plus a 6-pixel gap) and the next button at 176 (78 plus the 96-pixel label plus 2).
            pager.Resize += (_, _) => {
                _prevButton.Location = new Point(0, 3);
                _pageLabel.Location = new Point(78, 6);
                _nextButton.Location = new Point(176, 3);
            };

            var resultBody = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                BackColor = Color.White, Margin = Padding.Empty
            };
            resultBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            resultBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            resultBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            resultBody.Controls.Add(_results, 0, 0);
            resultBody.Controls.Add(pager, 0, 1);
            resultsCard.Content.Controls.Add(resultBody);

            // —— 详情卡 ——
            var detailCard = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // Rows in order: name, meta line, caption, specs, caption, hardware IDs, caption, the
            // download list that absorbs spare height, and the button row.
            var detailInner = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9,
                Padding = new Padding(16, 12, 16, 12), BackColor = Color.Transparent
            };
            detailInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 17));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 17));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 17));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            detailInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

            _detailName = new Label {
                Dock = DockStyle.Fill, AutoSize = false, Font = Theme.UiFont(11.2f, FontStyle.Bold),
                ForeColor = Theme.Text, BackColor = Color.Transparent,
                Text = "驱动详情", TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            };
            _detailMeta = new Label {
                Dock = DockStyle.Fill, AutoSize = false, Font = Theme.UiFont(8.5f),
                ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
                Text = "选择左侧搜索结果查看参数与下载地址", TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            };
            _specBox = CreateDetailBox(96);
            _hwidBox = CreateDetailBox(50);
            _hwidBox.Font = Theme.NumberFont(8.4f);

            // 下载版本列表
            _downloadList = UiKit.CreateList(("系统 / 版本", 200), ("文件", 120));
            _downloadList.Dock = DockStyle.Fill;
            UiKit.FitLastColumn(_downloadList, 90);
            _downloadButton = UiKit.Button("下载所选版本", ButtonKind.Primary, 116, 34, 8.8f);
            _openPageButton = UiKit.Button("打开详情页", ButtonKind.Secondary, 100, 34, 8.8f);
            _downloadButton.Enabled = false;
            _openPageButton.Enabled = false;

            var actionRow = new FlowLayoutPanel {
                Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty
            };
            actionRow.Controls.Add(_downloadButton);
            actionRow.Controls.Add(_openPageButton);

            detailInner.Controls.Add(_detailName, 0, 0);
            detailInner.Controls.Add(_detailMeta, 0, 1);
            detailInner.Controls.Add(UiKit.Caption("参数（来自驱动天空）", 8.5f), 0, 2);
            detailInner.Controls.Add(_specBox, 0, 3);
            detailInner.Controls.Add(UiKit.Caption("硬件 ID", 8.5f), 0, 4);
            detailInner.Controls.Add(_hwidBox, 0, 5);
            detailInner.Controls.Add(UiKit.Caption("下载版本（双击开始下载）", 8.5f), 0, 6);
            detailInner.Controls.Add(_downloadList, 0, 7);
            detailInner.Controls.Add(actionRow, 0, 8);
            detailCard.Controls.Add(detailInner);

            // 上部分栏（结果 | 详情）
            var topSplit = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                BackColor = Theme.Background, Margin = Padding.Empty
            };
            topSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The detail card keeps a fixed 400-pixel width, and the results card stretches with
            // the window.
            topSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 400));
            topSplit.Controls.Add(resultsCard, 0, 0);
            topSplit.Controls.Add(detailCard, 1, 0);

            // —— 下载进度 ——
            var downloadCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
            _downloadLabel = UiKit.Caption("下载说明：驱动来自驱动天空，下载后可运行安装程序或解压后手动安装。", 8.6f, Theme.TextSecondary);
            _downloadLabel.AutoSize = false;
            _downloadLabel.Height = 20;
            _downloadLabel.TextAlign = ContentAlignment.MiddleLeft;

            _downloadPercent = UiKit.Caption(string.Empty, 8.6f, Theme.TextMuted);
            _downloadPercent.AutoSize = false;
            _downloadPercent.Height = 20;
            _downloadPercent.TextAlign = ContentAlignment.MiddleRight;

            _progressBar = new SlimProgressBar { ProgressColor = Theme.Primary };
            _progressBar.Height = 8;

            _cancelButton = UiKit.Button("取消下载", ButtonKind.Secondary, 92, 30, 8.6f);
            _openFolderButton = UiKit.Button("打开文件夹", ButtonKind.Secondary, 96, 30, 8.6f);
            _runButton = UiKit.Button("运行安装", ButtonKind.Primary, 88, 30, 8.6f);
            _cancelButton.Enabled = false;
            _openFolderButton.Enabled = false;
            _runButton.Enabled = false;

            var downloadButtons = new FlowLayoutPanel {
                Height = 32, Width = 292, WrapContents = false,
                BackColor = Color.Transparent, Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _cancelButton.Margin = new Padding(0, 0, 6, 0);
            _openFolderButton.Margin = new Padding(0, 0, 6, 0);
            _runButton.Margin = Padding.Empty;
            downloadButtons.Controls.Add(_cancelButton);
            downloadButtons.Controls.Add(_openFolderButton);
            downloadButtons.Controls.Add(_runButton);

            downloadCard.Controls.Add(_downloadLabel);
            downloadCard.Controls.Add(_downloadPercent);
            downloadCard.Controls.Add(_progressBar);
            downloadCard.Controls.Add(downloadButtons);
            // Lays the card out by hand. For a width of 800: buttons at x=492, the label 320 wide,
            // the percent text from x=340 to 490, and the progress bar 756 wide. The Max calls
            // keep minimum positions and sizes on narrow windows.
            downloadCard.Resize += (_, _) => {
                int w = downloadCard.ClientSize.Width;
                downloadButtons.Location = new Point(Math.Max(320, w - 308), 10);
                _downloadLabel.SetBounds(18, 10, Math.Max(160, w - 480), 20);
                _downloadPercent.SetBounds(Math.Max(320, w - 460), 10, 150, 20);
                _progressBar.SetBounds(18, 44, Math.Max(80, w - 44), 8);
            };

            // —— 顶部区域 ——
            var topArea = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                BackColor = Theme.Background, Margin = Padding.Empty
            };
            topArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed 96-pixel search bar and 92-pixel download card, with the split area taking
            // everything between.
            topArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            topArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            topArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            topArea.Controls.Add(searchCard, 0, 0);
            topArea.Controls.Add(topSplit, 0, 1);
            topArea.Controls.Add(downloadCard, 0, 2);
            Controls.Add(topArea);

            WireEvents();
        }

        /// <summary>
        /// Read-only multiline box with a vertical scrollbar, docked to fill, so the table row it
        /// sits in decides its height.
        /// </summary>
        TextBox CreateDetailBox(int height) {
            return new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(250, 251, 253),
                ForeColor = Theme.TextSecondary, Font = Theme.UiFont(8.7f),
                Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 6), Text = string.Empty
            };
        }

        /// <summary>
        /// Every handler is attached here. The async lambdas run on the UI thread, so awaited
        /// continuations can touch controls directly.
        /// </summary>
        void WireEvents() {
            _searchBox.InputKeyDown += async (_, e) => {
                if (e.KeyCode == Keys.Enter) {
                    // Stops the Enter key from being processed further by the input after the
                    // search is triggered.
                    e.SuppressKeyPress = true;
                    await SearchAsync(1);
                }
            };
            _searchButton.Click += async (_, _) => await SearchAsync(1);
            _localModelButton.Click += (_, _) => ShowLocalPrinterMenu();
            // Restores the last searched keyword first, because SearchAsync reads its query from
            // the box, not from _keyword.
            _prevButton.Click += async (_, _) => { if (_page > 1) { _searchBox.Value = _keyword; await SearchAsync(_page - 1); } };
            _nextButton.Click += async (_, _) => { if (_page < _totalPages) { _searchBox.Value = _keyword; await SearchAsync(_page + 1); } };

            // The handler also fires when the selection is cleared, which is why an empty
            // selection returns early.
            _results.SelectedIndexChanged += async (_, _) => {
                if (_results.SelectedItems.Count == 0) return;
                if (_results.SelectedItems[0].Tag is DrvSearchResult item)
                    await LoadDetailAsync(item);
            };
            _results.DoubleClick += (_, _) => OpenDetailPage();

            _downloadButton.Click += async (_, _) => await DownloadSelectedAsync();
            _downloadList.DoubleClick += async (_, _) => await DownloadSelectedAsync();
            _openPageButton.Click += (_, _) => OpenDetailPage();

            // Only affects a running download; searches and detail loads are not cancelled here.
            _cancelButton.Click += (_, _) => _downloadCts?.Cancel();
            _openFolderButton.Click += (_, _) => OpenDownloadFolder();
            _runButton.Click += (_, _) => RunInstaller();
            // Re-evaluates the download button whenever the chosen version changes.
            _downloadList.SelectedIndexChanged += (_, _) => UpdateDownloadButtons();
        }

        /// <summary>外部触发搜索（例如从其他页面跳转过来）。</summary>
        public void SearchFor(string keyword) {
            _searchBox.Value = keyword;
            _ = SearchAsync(1);
        }

        /// <summary>读取本机已装打印机，让用户用它的型号/驱动名去搜索。</summary>
        void ShowLocalPrinterMenu() {
            // When no printers are found, a message is shown and no menu is built.
            var printers = PrinterApi.GetPrinters();
            if (printers.Count == 0) {
                MessageBox.Show("没有读取到本机打印机，请先安装或连接打印机。", "打印机工具箱",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var menu = new ContextMenuStrip { Font = Theme.UiFont(9.2f) };
            // Disposal is deferred with BeginInvoke so the menu is not disposed from inside its
            // own Closed event.
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            foreach (var p in printers) {
                // Prefers the driver name as the search term and falls back to the printer name
                // when the driver name is blank.
                string keyword = string.IsNullOrWhiteSpace(p.DriverName) ? p.Name : p.DriverName;
                // keyword is declared inside the loop, so each item's click handler captures its
                // own value.
                var item = new ToolStripMenuItem($"{p.Name}  →  {keyword}") { Tag = keyword };
                item.Click += async (_, _) => {
                    _searchBox.Value = keyword;
                    await SearchAsync(1);
                };
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            // Extra entry that opens the Windows Devices and Printers control panel.
            menu.Items.Add("打开“设备和打印机”", null, (_, _) =>
                ShellRunner.Open("control.exe", "/name Microsoft.DevicesAndPrinters"));
            // Drops the menu down directly beneath the button.
            menu.Show(_localModelButton, new Point(0, _localModelButton.Height));
        }

        // ——— 搜索 ———
        async Task SearchAsync(int page) {
            string keyword = _searchBox.Value.Trim();
            // An empty or whitespace keyword focuses the box and changes no state.
            if (keyword.Length == 0) {
                _searchBox.FocusInput();
                _shell.SetStatus("请输入要搜索的打印机型号");
                return;
            }
            // The empty check comes before the busy check, so an empty query still gets feedback
            // during a search.
            if (_searching) return;
            _searching = true;
            // The previous search has already finished because of the busy flag, so its token
            // source can be disposed without cancelling it.
            _searchCts?.Dispose();
            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;
            _searchButton.Enabled = false;
            // Disabling the list blocks user selection changes while rows are being replaced.
            _results.Enabled = false;
            _resultCountLabel.Text = "正在搜索驱动天空…";
            _shell.SetStatus("正在驱动天空搜索：" + keyword);

            try {
                var result = await _shell.DriverClient.SearchAsync(keyword, page, _sortCombo.SelectedIndex == 1, token);
                if (token.IsCancellationRequested) return;
                _keyword = keyword;
                // Clamps the reported page to at least 1. Total pages becomes at least 1 when
                // items exist: 5 items with TotalPages 0 gives 1, and 0 items gives 0.
                _page = Math.Max(1, result.Page);
                _totalPages = Math.Max(result.TotalPages, result.Items.Count > 0 ? 1 : 0);

                // BeginUpdate and EndUpdate batch the redraw while all rows are replaced.
                _results.BeginUpdate();
                _results.Items.Clear();
                foreach (var item in result.Items) {
                    UiKit.AddRow(_results, new[] { item.Name, item.Size, item.Date, item.Hits, item.Category }, null, item);
                }
                _results.EndUpdate();
                UiKit.FitColumns(_results);

                if (result.Items.Count > 0) {
                    // Selecting the first row raises SelectedIndexChanged, so its detail starts
                    // loading without a click.
                    _results.Items[0].Selected = true;
                    _results.Select();
                }

                // Math.Max keeps the page display at "1/1" instead of "1/0" for an empty result.
                _resultCountLabel.Text = result.TotalCount > 0
                    ? $"找到 {result.TotalCount} 款驱动 · 第 {_page}/{Math.Max(_totalPages, 1)} 页 · 数据来自驱动天空"
                    : "没有找到匹配的型号，试试简化型号或只输入数字部分";
                _pageLabel.Text = $"第 {_page} / {Math.Max(_totalPages, 1)} 页";
                _prevButton.Enabled = _page > 1;
                // With _totalPages at 0 or equal to _page, no next page is offered.
                _nextButton.Enabled = _page < _totalPages;
                _shell.SetStatus($"驱动天空：找到 {result.TotalCount} 款与“{keyword}”相关的驱动");
                Logger.Info($"驱动天空搜索“{keyword}”第 {_page} 页：{result.TotalCount} 条结果");
            } catch (OperationCanceledException) {
            } catch (DrvSkyException ex) {
                _resultCountLabel.Text = "搜索失败：" + ex.Message;
                _shell.SetStatus("驱动天空搜索失败：" + ex.Message);
                Logger.Error("驱动天空搜索失败：" + ex.Message);
            } catch (Exception ex) {
                _resultCountLabel.Text = "搜索失败：" + ex.Message;
                _shell.SetStatus("搜索失败：" + ex.Message);
                Logger.Error("驱动天空搜索异常：" + ex);
            } finally {
                _searching = false;
                _searchButton.Enabled = true;
                _results.Enabled = true;
            }
        }

        // ——— 详情 ———
        async Task LoadDetailAsync(DrvSearchResult item) {
            // Cancelling the previous source makes the earlier load drop its result after its
            // await, so a slow reply cannot overwrite a newer selection.
            _detailCts?.Cancel();
            _detailCts?.Dispose();
            _detailCts = new CancellationTokenSource();
            var token = _detailCts.Token;

            _detailName.Text = item.Name;
            _detailMeta.Text = $"{item.Size} · {item.Category} · 更新 {item.Date}";
            _specBox.Text = "正在读取驱动详情…";
            _hwidBox.Text = string.Empty;
            _downloadList.Items.Clear();
            _currentDetail = null;
            // With the download list just cleared, this disables the download button until a
            // detail arrives.
            UpdateDownloadButtons();

            // A cache hit is applied synchronously, with no network call.
            if (_detailCache.TryGetValue(item.Url, out var cached)) {
                ApplyDetail(cached);
                return;
            }

            try {
                var detail = await _shell.DriverClient.GetDetailAsync(item.Url, token);
                // A reply that arrives after the user picked another row is discarded.
                if (token.IsCancellationRequested) return;
                // A null detail means the page could not be parsed; it is not cached, so the row
                // can be retried.
                if (detail == null) {
                    _specBox.Text = "无法解析该驱动详情页，可点击“打开详情页”查看。";
                    return;
                }
                _detailCache[item.Url] = detail;
                ApplyDetail(detail);
            } catch (OperationCanceledException) {
                // 切换了选中项
            } catch (DrvSkyException ex) {
                // An error message is shown only if this load is still the current one.
                if (!token.IsCancellationRequested) _specBox.Text = "读取驱动详情失败：" + ex.Message;
            } catch (Exception ex) {
                if (!token.IsCancellationRequested) _specBox.Text = "读取驱动详情失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Fills the detail card and version list from a parsed detail and makes it the current
        /// detail.
        /// </summary>
        void ApplyDetail(DrvDriverDetail detail) {
            _currentDetail = detail;
            _detailName.Text = detail.Name;
            // Joins only the non-blank parts. Size and Category set with Language blank gives
            // "Size · Category"; if all three are blank, a fixed label is shown instead.
            string metaText = string.Join(" · ",
                new[] { detail.Size, detail.Language, detail.Category }.Where(s => !string.IsNullOrWhiteSpace(s)));
            _detailMeta.Text = metaText.Length == 0 ? "驱动天空驱动" : metaText;

            var sb = new StringBuilder();
            // An entry with an empty key is printed as a line of its own, preceded by a blank line
            // unless it comes first. Other entries print as "key：value". For example, ("", A) then
            // ("k", v) gives "A" on one line and "k：v" on the next.
            foreach (var kv in detail.Specs) {
                if (kv.Key.Length == 0) {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.AppendLine(kv.Value);
                } else {
                    sb.AppendLine($"{kv.Key}：{kv.Value}");
                }
            }
            if (sb.Length == 0) sb.Append("（该驱动页没有提供参数信息）");
            // TrimEnd removes the newline left by the last AppendLine.
            _specBox.Text = sb.ToString().TrimEnd();
            _hwidBox.Text = string.IsNullOrWhiteSpace(detail.HardwareIds)
                ? "（该驱动页没有提供硬件 ID）" : detail.HardwareIds;

            _downloadList.BeginUpdate();
            _downloadList.Items.Clear();
            foreach (var option in detail.Downloads)
                UiKit.AddRow(_downloadList, new[] { option.Label, option.FileName }, null, option);
            _downloadList.EndUpdate();
            UiKit.FitColumns(_downloadList);
            // Preselecting the first version raises SelectedIndexChanged, which runs
            // UpdateDownloadButtons.
            if (_downloadList.Items.Count > 0) _downloadList.Items[0].Selected = true;

            // This is the only place that enables the open-page button.
            _openPageButton.Enabled = true;
            UpdateDownloadButtons();
        }

        /// <summary>
        /// Enables download only when the selected row carries a DrvDownloadOption and no download
        /// is running.
        /// </summary>
        void UpdateDownloadButtons() {
            bool hasSelection = _downloadList.SelectedItems.Count > 0
                && _downloadList.SelectedItems[0].Tag is DrvDownloadOption;
            _downloadButton.Enabled = hasSelection && !_downloading;
        }

        /// <summary>
        /// Uses the loaded detail's URL first, then the selected result's URL; when neither exists,
        /// it does nothing.
        /// </summary>
        void OpenDetailPage() {
            string url = _currentDetail?.Url
                ?? (_results.SelectedItems.Count > 0 && _results.SelectedItems[0].Tag is DrvSearchResult item ? item.Url : string.Empty);
            if (url.Length > 0) {
                ShellRunner.Open(url);
                _shell.SetStatus("已在浏览器打开驱动详情页");
            }
        }

        // ——— 下载 ———
        async Task DownloadSelectedAsync() {
            if (_downloading) return;
            // Reached from the button and from a double-click, so an empty selection gets a prompt
            // rather than silence.
            if (_downloadList.SelectedItems.Count == 0 || _downloadList.SelectedItems[0].Tag is not DrvDownloadOption option) {
                MessageBox.Show("请先在右侧“下载版本”中选择一个版本。", "打印机工具箱",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _downloading = true;
            // The guard above ensures no download still uses the previous source when it is
            // disposed.
            _downloadCts?.Dispose();
            _downloadCts = new CancellationTokenSource();
            var token = _downloadCts.Token;

            _downloadButton.Enabled = false;
            _cancelButton.Enabled = true;
            _openFolderButton.Enabled = false;
            _runButton.Enabled = false;
            _progressBar.SetProgress(0, 100);
            _downloadPercent.Text = "0%";
            _downloadLabel.Text = "正在获取下载地址：" + option.Label;

            try {
                IReadOnlyList<DrvDirectLink> links = await _shell.DriverClient.GetDownloadLinksAsync(option.PageUrl, token);
                // An empty link list is turned into a service exception so it follows the normal
                // failure path.
                if (links.Count == 0) throw new DrvSkyException("没有从驱动天空获取到可用的下载地址");

                // 优先多线服务器，否则取第一条直接链接
                DrvDirectLink chosen = links.FirstOrDefault(l => l.IsDirect && l.Label.Contains("多线", StringComparison.Ordinal))
                                       ?? links.FirstOrDefault(l => l.IsDirect);
                if (chosen == null)
                    throw new DrvSkyException("该版本只提供云盘或会员下载地址，请点击“打开详情页”在浏览器中下载");

                // Uses the option's file name unless it is blank or has no extension; then the
                // chosen link's name is used. For example, option "driver" with link name
                // "driver.zip" gives "driver.zip". SafeFileName is applied to the result before it
                // is joined to the directory.
                string fileName = string.IsNullOrWhiteSpace(option.FileName) ? chosen.FileName : option.FileName;
                if (!Path.HasExtension(fileName)) fileName = chosen.FileName;
                string destination = Path.Combine(AppEnvironment.GetWritableDownloadDirectory(), DrvSkyClient.SafeFileName(fileName));

                _downloadLabel.Text = "正在下载：" + Path.GetFileName(destination) + "（" + chosen.Label + "）";
                Logger.Info("开始下载驱动：" + destination + "，来源 " + chosen.Url);

                // Created on the UI thread, so each report is posted back there and can update
                // controls. Example: 3 MB received of 12 MB gives 25%. Math.Min caps the percent
                // at 100, and a total of 0 or less shows only the received size.
                var progress = new Progress<(long received, long total)>(value => {
                    if (value.total > 0) {
                        int percent = (int)Math.Min(100, value.received * 100 / value.total);
                        _progressBar.SetProgress(percent, 100);
                        _downloadPercent.Text = $"{percent}%   {RepairService.FormatSize(value.received)} / {RepairService.FormatSize(value.total)}";
                    } else {
                        _downloadPercent.Text = RepairService.FormatSize(value.received);
                    }
                });
                // Progress<T>.Report is an explicit interface member, so the callback goes through
                // the IProgress cast.
                await _shell.DriverClient.DownloadAsync(chosen.Url, destination,
                    (received, total) => ((IProgress<(long, long)>)progress).Report((received, total)), token);

                // Recorded only after the download call returns, so the folder and run buttons
                // refer to a complete file.
                _lastDownload = destination;
                _progressBar.SetProgress(100, 100);
                _downloadPercent.Text = "下载完成";
                _downloadLabel.Text = "下载完成：" + destination;
                _openFolderButton.Enabled = true;
                // Only .exe files can be run directly; any other type has to be unpacked by hand.
                _runButton.Enabled = Path.GetExtension(destination).Equals(".exe", StringComparison.OrdinalIgnoreCase);
                _shell.SetStatus("驱动下载完成：" + Path.GetFileName(destination));
                Logger.Success("驱动下载完成：" + destination);

                if (MessageBox.Show("驱动已下载完成。是否现在运行安装程序？\n\n" + destination,
                        "打印机工具箱", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    RunInstaller();
                }
            } catch (OperationCanceledException) {
                _downloadLabel.Text = "下载已取消";
                _downloadPercent.Text = string.Empty;
                _progressBar.SetProgress(0, 100);
                _shell.SetStatus("驱动下载已取消");
                Logger.Warn("驱动下载已取消");
            } catch (DrvSkyException ex) {
                _downloadLabel.Text = "下载失败：" + ex.Message;
                _downloadPercent.Text = string.Empty;
                _shell.SetStatus("驱动下载失败：" + ex.Message);
                Logger.Error("驱动下载失败：" + ex.Message);
                // Only service errors get a dialog; other exceptions update the label, status bar
                // and log only.
                MessageBox.Show("下载失败：\n\n" + ex.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } catch (Exception ex) {
                _downloadLabel.Text = "下载失败：" + ex.Message;
                _downloadPercent.Text = string.Empty;
                _shell.SetStatus("驱动下载失败：" + ex.Message);
                Logger.Error("驱动下载异常：" + ex);
            } finally {
                // UpdateDownloadButtons re-enables the download button only if a valid version is
                // still selected.
                _downloading = false;
                _cancelButton.Enabled = false;
                UpdateDownloadButtons();
            }
        }

        /// <summary>
        /// If the last download still exists, Explorer opens with it highlighted via "/select,";
        /// otherwise the configured download directory is created if needed and opened.
        /// </summary>
        void OpenDownloadFolder() {
            if (!string.IsNullOrEmpty(_lastDownload) && File.Exists(_lastDownload)) {
                ShellRunner.Open("explorer.exe", "/select,\"" + _lastDownload + "\"");
            } else {
                Directory.CreateDirectory(AppEnvironment.DownloadDirectory);
                ShellRunner.Open(AppEnvironment.DownloadDirectory);
            }
        }

        /// <summary>
        /// Does nothing but warn when no file exists, sends non-.exe files to the folder view, and
        /// otherwise launches the file.
        /// </summary>
        void RunInstaller() {
            if (string.IsNullOrEmpty(_lastDownload) || !File.Exists(_lastDownload)) {
                MessageBox.Show("还没有下载完成的安装包。", "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!Path.GetExtension(_lastDownload).Equals(".exe", StringComparison.OrdinalIgnoreCase)) {
                MessageBox.Show("该文件不是 EXE 安装包，请打开文件夹解压后手动安装。", "打印机工具箱",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                OpenDownloadFolder();
                return;
            }
            try {
                // Started through the shell, with the installer's own folder as its working
                // directory.
                Process.Start(new ProcessStartInfo {
                    FileName = _lastDownload,
                    WorkingDirectory = Path.GetDirectoryName(_lastDownload),
                    UseShellExecute = true
                });
                _shell.SetStatus("已启动驱动安装程序：" + Path.GetFileName(_lastDownload));
                Logger.Info("启动驱动安装程序：" + _lastDownload);
            } catch (Exception ex) {
                // Any start failure, such as the user declining elevation, is reported in a dialog
                // and not logged.
                MessageBox.Show("启动安装程序失败：" + ex.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
