/*
 * Keeps application log entries in a capped in-memory list, appends each one to a disk file, and
 * shows them in a live window. Logger.Write adds the entry to the list under a lock, appends it to
 * the log file (rolling over at 2 MiB), then raises LogAppended. LogForm loads Logger.Snapshot()
 * when it opens and when Refresh is clicked. It also subscribes to LogAppended, marshals entries
 * from other threads onto the UI thread, and unsubscribes on FormClosing. The ListView trims
 * itself to 1500 rows, independently of Logger's 2000-entry buffer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using PrinterToolbox.Controls;
using PrinterToolbox.Services;

namespace PrinterToolbox
{
    /// <summary>运行日志窗口。读取 Logger 的内存缓冲（含窗口打开前已产生的记录），并订阅实时新日志。</summary>
    internal sealed class LogForm : Form
    {
        private readonly ListView _list;
        private readonly Label _countLabel;
        /// <summary>
        /// Kept in a field so FormClosing can remove the same delegate instance it added; a freshly
        /// written lambda would not match and the unsubscribe would do nothing.
        /// </summary>
        private readonly Action<LogEntry> _logHandler;
        private readonly ToolTip _toolTip = new ToolTip();

        public LogForm()
        {
            Text = "运行日志 - 打印机工具箱";
            ClientSize = new Size(860, 500);
            MinimumSize = new Size(680, 380);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Background;
            Font = Theme.UiFont(9F);
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = true;
            Shown += (_, _) => UiKit.ApplyDpiScaling(this);
            _toolTip.AutoPopDelay = 8000;
            _toolTip.InitialDelay = 400;
            _toolTip.ReshowDelay = 100;
            try
            {
                // The extracted icon is disposed at the end of the using block, so a clone is
                // assigned. Any extraction failure leaves the default form icon.
                using var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon is not null) Icon = (Icon)icon.Clone();
            }
            catch
            {
            }

            var toolbarCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            var header = new SectionCard("运行日志") { Dock = DockStyle.Fill, Margin = Padding.Empty };
            var refreshButton = UiKit.Button("刷新", ButtonKind.Secondary, 76, 30);
            var copyButton = UiKit.Button("复制全部", ButtonKind.Secondary, 92, 30);
            var openButton = UiKit.Button("打开日志文件", ButtonKind.Secondary, 112, 30);
            var clearButton = UiKit.Button("清空窗口", ButtonKind.Secondary, 92, 30);
            var actionPanel = new FlowLayoutPanel
            {
                Location = new Point(14, 12),
                Height = 32,
                Width = 420,
                WrapContents = false,
                BackColor = Color.Transparent
            };
            actionPanel.Controls.AddRange(new Control[] { refreshButton, copyButton, openButton, clearButton });
            _countLabel = UiKit.Caption(string.Empty, 8.6F, Theme.TextMuted);
            _countLabel.AutoSize = false;
            _countLabel.TextAlign = ContentAlignment.MiddleRight;
            _countLabel.AutoEllipsis = true;
            _countLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            toolbarCard.Controls.Add(actionPanel);
            toolbarCard.Controls.Add(_countLabel);
            // Keeps the count label 320 px in from the right edge, but never left of x=300. For
            // example, width 900 places it at x=580, and width 500 clamps it to x=300.
            toolbarCard.Resize += (_, _) => _countLabel.SetBounds(Math.Max(300, toolbarCard.Width - 320), 16, 300, 22);

            _list = UiKit.CreateList(new[] { ("时间", 150), ("级别", 62), ("内容", 500) });
            _list.Dock = DockStyle.Fill;
            _list.Font = Theme.UiFont(8.9F);
            UiKit.FitLastColumn(_list, 220);

            header.Content.Controls.Add(_list);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(14, 14, 14, 14),
                BackColor = Theme.Background
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The toolbar row has a fixed 62 px height, and the list row takes all remaining
            // height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(toolbarCard, 0, 0);
            root.Controls.Add(header, 0, 1);
            Controls.Add(root);

            refreshButton.Click += (_, _) => FillFromSnapshot();
            copyButton.Click += (_, _) => CopyAll();
            openButton.Click += (_, _) => OpenLogFile();
            clearButton.Click += (_, _) =>
            {
                // Clears only this window's rows. Logger's buffer and the file are untouched, so
                // Refresh brings the entries back.
                _list.Items.Clear();
                UpdateCount();
            };

            // Runs on whichever thread called Logger.Write. Off the UI thread it queues Append
            // through BeginInvoke and ignores failures, so a write racing the form's teardown just
            // drops the row.
            _logHandler = entry =>
            {
                if (IsDisposed) return;
                if (InvokeRequired)
                {
                    try
                    {
                        BeginInvoke((Action)(() => Append(entry)));
                    }
                    catch
                    {
                    }

                    return;
                }

                Append(entry);
            };
            Logger.LogAppended += _logHandler;
            FormClosing += delegate
            {
                // Removing the handler from the static event stops Logger from invoking a closed
                // form and from keeping it reachable.
                Logger.LogAppended -= _logHandler;
            };

            // Loads entries logged before the window was opened.
            FillFromSnapshot();
        }

        private void FillFromSnapshot()
        {
            // BeginUpdate/EndUpdate suppresses repainting while the whole snapshot is added.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var entry in Logger.Snapshot())
            {
                AddRow(entry);
            }

            _list.EndUpdate();
            // Columns are refitted only after a full fill; rows added later through Append do not
            // trigger a refit.
            UiKit.FitColumns(_list);
            UpdateCount();
            ScrollToEnd();
        }

        private void Append(LogEntry entry)
        {
            AddRow(entry);
            UpdateCount();
            ScrollToEnd();
        }

        private void AddRow(LogEntry entry)
        {
            // The time column drops the year, for example "03-07 14:05:09". The file line keeps
            // the full date.
            var item = new ListViewItem(
                new[] { entry.Time.ToString("MM-dd HH:mm:ss"), Logger.LevelText(entry.Level), entry.Message })
            {
                // Must be false, otherwise the per-sub-item ForeColor values below are ignored.
                UseItemStyleForSubItems = false
            };
            item.SubItems[0].ForeColor = Theme.TextMuted;
            item.SubItems[1].ForeColor = Logger.LevelColor(entry.Level);
            item.SubItems[2].ForeColor = entry.Level == LogLevel.Error ? Theme.Danger : Theme.Text;
            _list.Items.Add(item);

            // Drops the oldest rows beyond 1500. Because Logger holds up to 2000 entries, a full
            // snapshot of 2000 ends with only the newest 1500 shown.
            while (_list.Items.Count > 1500)
            {
                _list.Items.RemoveAt(0);
            }
        }

        private void UpdateCount()
        {
            _countLabel.Text = string.Format("共 {0} 条记录", _list.Items.Count);
            // The log path is stored in Tag and the tooltip so the user can see where the file
            // lives.
            _countLabel.Tag = Logger.LogFilePath;
            _toolTip.SetToolTip(_countLabel, "日志文件：" + Logger.LogFilePath);
        }

        private void ScrollToEnd()
        {
            if (_list.Items.Count > 0)
            {
                _list.EnsureVisible(_list.Items.Count - 1);
            }
        }

        private void CopyAll()
        {
            var builder = new StringBuilder();
            // Copies only the rows currently in the list. After Clear or trimming, that is less
            // than the in-memory buffer or the file.
            foreach (ListViewItem item in _list.Items)
            {
                builder.Append(item.SubItems[0].Text).Append("  ")
                    .Append(item.SubItems[1].Text).Append("  ")
                    .AppendLine(item.SubItems[2].Text);
            }

            try
            {
                Clipboard.SetText(builder.ToString());
                // This confirmation stays until the next UpdateCount overwrites the label.
                _countLabel.Text = "日志已复制到剪贴板";
            }
            catch (Exception exception)
            {
                MessageBox.Show("复制失败：" + exception.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenLogFile()
        {
            try
            {
                // When no log file exists yet, opens AppEnvironment.DataDirectory instead.
                if (File.Exists(Logger.LogFilePath))
                {
                    ShellRunner.Open(Logger.LogFilePath);
                }
                else
                {
                    ShellRunner.Open(AppEnvironment.DataDirectory);
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("无法打开日志文件：" + exception.Message, "打印机工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    internal sealed record LogEntry(DateTime Time, LogLevel Level, string Message);

    /// <summary>轻量日志：内存缓冲 + 事件广播 + 写入磁盘日志文件。</summary>
    internal static class Logger
    {
        /// <summary>
        /// Upper bound on entries held in memory; the oldest are discarded first.
        /// </summary>
        private const int MaxEntries = 2000;

        private static readonly object SyncRoot = new object();
        private static readonly List<LogEntry> Entries = new List<LogEntry>();
        private static readonly string LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinterToolbox");
        private static readonly string LogPath = Path.Combine(LogDirectory, "toolbox.log");

        public static event Action<LogEntry> LogAppended;

        public static string LogFilePath => LogPath;

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while other threads keep
        /// writing.
        /// </summary>
        public static IReadOnlyList<LogEntry> Snapshot()
        {
            lock (SyncRoot)
            {
                return Entries.ToArray();
            }
        }

        public static void Info(string message)
        {
            Write(LogLevel.Info, message);
        }

        public static void Success(string message)
        {
            Write(LogLevel.Success, message);
        }

        public static void Warn(string message)
        {
            Write(LogLevel.Warning, message);
        }

        public static void Error(string message)
        {
            Write(LogLevel.Error, message);
        }

        public static void Write(LogLevel level, string message)
        {
            // The timestamp is taken before the lock, and both the window and the file line use
            // this same value.
            var entry = new LogEntry(DateTime.Now, level, message);
            lock (SyncRoot)
            {
                Entries.Add(entry);
                // Normally removes exactly one entry. At 2001 entries, RemoveRange(0, 1) drops the
                // oldest.
                if (Entries.Count > MaxEntries)
                {
                    Entries.RemoveRange(0, Entries.Count - MaxEntries);
                }
            }

            // The disk write and the event both run outside the lock, so neither happens while
            // SyncRoot is held.
            try
            {
                Directory.CreateDirectory(LogDirectory);
                // Rollover threshold is 2 × 1024 × 1024 = 2,097,152 bytes. The current file is
                // moved aside as toolbox.log.old, and the append below starts a new file.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 2 * 1024 * 1024)
                {
                    Compat.MoveFile(LogPath, LogPath + ".old");
                }

                // Produces lines such as "2024-03-07 14:05:09 [警告] text", using the same level
                // text the window shows.
                File.AppendAllText(
                    LogPath,
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", entry.Time, LevelText(level), message, Environment.NewLine),
                    Encoding.UTF8);
            }
            catch
            {
                // 磁盘日志是辅助功能，写入失败不应影响主流程。
            }

            try
            {
                // Copying the event to a local means a concurrent unsubscribe between the null
                // check and the call cannot leave a null delegate. Exceptions from subscribers are
                // swallowed so logging never throws.
                var handler = LogAppended;
                if (handler is not null) handler(entry);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any level other than Success, Warning or Error, including Info, maps to the info text.
        /// </summary>
        public static string LevelText(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Success:
                    return "成功";
                case LogLevel.Warning:
                    return "警告";
                case LogLevel.Error:
                    return "错误";
                default:
                    return "信息";
            }
        }

        /// <summary>
        /// Any level not listed falls back to the secondary text colour.
        /// </summary>
        public static Color LevelColor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Success:
                    return Theme.Success;
                case LogLevel.Warning:
                    return Theme.Warning;
                case LogLevel.Error:
                    return Theme.Danger;
                default:
                    return Theme.TextSecondary;
            }
        }
    }
}
