/*
 * Shared WinForms helpers. One group scales fixed TableLayoutPanel row and column sizes for DPI.
 * Another builds themed labels, buttons, separators and detail-mode list views. A third adjusts
 * list-view row height and fits the last column. FitLastColumn stores a minimum width in the
 * list's Tag and hooks several events so FitColumns reruns; FitColumns reads that Tag back,
 * falling back to 140 when it is not an int.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrinterToolbox.Controls
{
    internal static class UiKit
    {
        /// <summary>
        /// Bar index passed to ShowScrollBar to target the horizontal scroll bar.
        /// </summary>
        private const int SbHorz = 0;

        // 兜底关闭横向滚动条
        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int bar, bool show);

        /// <summary>
        /// 按当前系统 DPI 统一缩放窗体中的列宽/行高样式。
        /// 窗体 AutoScaleMode=Font 对控件自身有效，但嵌套面板里写死的绝对尺寸
        /// （TableLayoutPanel 的列宽/行高等）不会随其缩放；在窗体最终尺寸确定后统一
        /// 调整一遍 Absolute 类型的行列样式，保证高 DPI 下就绪页面不被压扁。
        /// 环境变量 PRINTERTOOLBOX_SCALE_TEST 可强制覆盖比例（用于离线排查）。
        /// </summary>
        public static void ApplyDpiScaling(Form form)
        {
            // The 96 DPI baseline gives 1; 144 DPI gives 1.5, so a 120-pixel absolute column
            // becomes 180.
            float scale = Compat.GetDpi(form) / 96f;
            string test = Environment.GetEnvironmentVariable("PRINTERTOOLBOX_SCALE_TEST");
            // The override applies only when it parses as a positive float in invariant culture,
            // so "1.25" works under any locale; zero, negative or unparsable values are ignored.
            if (!string.IsNullOrEmpty(test)
                && float.TryParse(test, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float forced)
                && forced > 0f)
            {
                scale = forced;
            }
            // Scales within 0.01 of 1, such as 1.005, change nothing.
            if (Math.Abs(scale - 1f) < 0.01f) return;
            ScaleLayoutStyles(form, scale);
        }

        /// <summary>
        /// Recurses depth-first into every child, so nested tables are scaled too; Percent and
        /// AutoSize styles are untouched, and calling it twice compounds the scale.
        /// </summary>
        private static void ScaleLayoutStyles(Control root, float scale)
        {
            foreach (Control child in root.Controls)
            {
                if (child is TableLayoutPanel table)
                {
                    table.SuspendLayout();
                    foreach (RowStyle rs in table.RowStyles)
                    {
                        if (rs.SizeType == SizeType.Absolute)
                        {
                            // Clamped to at least 1 pixel so a small scale never collapses a row
                            // or column to zero.
                            rs.Height = Math.Max(1f, rs.Height * scale);
                        }
                    }
                    foreach (ColumnStyle cs in table.ColumnStyles)
                    {
                        if (cs.SizeType == SizeType.Absolute)
                        {
                            cs.Width = Math.Max(1f, cs.Width * scale);
                        }
                    }
                    table.ResumeLayout();
                }
                ScaleLayoutStyles(child, scale);
            }
        }

        public static Label Caption(string text, float size = 8.8f, Color? color = null, bool bold = false)
        {
            return new Label
            {
                AutoSize = true,
                Text = text,
                Font = Theme.UiFont(size, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = color ?? Theme.TextSecondary,
                BackColor = Color.Transparent
            };
        }

        public static Label Section(string text)
        {
            return new Label
            {
                AutoSize = true,
                Text = text,
                Font = Theme.UiFont(10.2f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Color.Transparent
            };
        }

        public static Label Heading(string text)
        {
            return new Label
            {
                AutoSize = true,
                Text = text,
                Font = Theme.UiFont(11.4f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Color.Transparent
            };
        }

        public static ModernButton Button(string text, ButtonKind kind = ButtonKind.Secondary, int width = 96, int height = 34, float fontSize = 9.2f)
        {
            return new ModernButton
            {
                Text = text,
                Kind = kind,
                Size = new Size(width, height),
                Font = Theme.UiFont(fontSize, FontStyle.Bold),
                Margin = new Padding(0, 0, 8, 0)
            };
        }

        /// <summary>
        /// Builds a single-select, full-row details list that fills its parent, adding columns in
        /// argument order and applying the default 24-pixel row height.
        /// </summary>
        public static ListView CreateList(params (string Name, int Width)[] columns)
        {
            var list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Theme.Text,
                Font = Theme.UiFont(9f, FontStyle.Regular),
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                GridLines = false,
                OwnerDraw = false,
                Dock = DockStyle.Fill
            };
            foreach (var column in columns) list.Columns.Add(column.Name, column.Width);
            ApplyRowHeight(list);
            return list;
        }

        public static void ApplyRowHeight(ListView list, int height = 24)
        {
            // Row height follows the small image height, so a blank 1-pixel-wide image of the
            // wanted height makes rows that tall.
            var images = new ImageList { ImageSize = new Size(1, height), ColorDepth = ColorDepth.Depth32Bit, TransparentColor = Color.Transparent };
            images.Images.Add(new Bitmap(1, height));
            list.SmallImageList = images;
        }

        public static void AddRow(ListView list, string[] values, Color? color = null, object tag = null)
        {
            // An empty values array gives an item with empty text; when a colour is given, item
            // style is applied to sub-items as well.
            var item = new ListViewItem(values.Length > 0 ? values[0] : string.Empty)
            {
                Tag = tag,
                UseItemStyleForSubItems = color != null
            };
            if (color != null) item.ForeColor = color.Value;
            for (int i = 1; i < values.Length; i++)
            {
                item.SubItems.Add(values[i] ?? string.Empty);
                if (color != null) item.SubItems[i].ForeColor = color.Value;
            }
            list.Items.Add(item);
        }

        public static Panel Separator()
        {
            return new Panel { Height = 1, BackColor = Theme.Border, Dock = DockStyle.Top };
        }

        /// <summary>
        /// 让最后一列随表格宽度自动铺满可见区域（扣除滚动条），
        /// 避免窗口缩小时末列溢出到右侧，出现不必要的横向滚动条。
        /// </summary>
        public static void FitLastColumn(ListView list, int minimumWidth = 140)
        {
            // 把 minimumWidth 存在列表自己的 Tag 上，供共享的 FitColumns 使用
            list.Tag = minimumWidth;
            // FitColumns writes the width only when it differs, so repeated triggers change
            // nothing once fitted.
            list.Resize += (_, __) => FitColumns(list);
            // 控件尺寸真正变化时（含窗口最大化后的实际布局）再次铺满
            list.ClientSizeChanged += (_, __) => FitColumns(list);
            list.Layout += (_, __) => FitColumns(list);
            // Only the parent present now is hooked; a list added to a parent later gets no
            // parent-layout handler.
            if (list.Parent != null) list.Parent.Layout += (_, __) => FitColumns(list);
            // 手柄创建后再补一次，确保首屏就是正确宽度
            list.HandleCreated += (_, __) =>
            {
                FitColumns(list);
                // The posted call runs after messages already queued; any exception from
                // BeginInvoke is swallowed.
                try { list.BeginInvoke((Action)(() => FitColumns(list))); } catch { }
            };
        }

        /// <summary>
        /// 依据当前可见区域把末列铺满（公开，便于页面在布局/Resize 后按需调用）。
        /// </summary>
        public static void FitColumns(ListView list)
        {
            if (list.Columns.Count < 2 || list.ClientSize.Width <= 0 || list.IsDisposed) return;
            // Falls back to 140 when Tag is not an int, e.g. if FitLastColumn was never called.
            int minWidth = list.Tag is int wanted ? wanted : 140;
            int othersWidth = 0;
            for (int i = 0; i < list.Columns.Count - 1; i++) othersWidth += list.Columns[i].Width;
            // 给垂直滚动条 + 边距预留空间
            int available = list.ClientSize.Width - othersWidth - SystemInformation.VerticalScrollBarWidth - 16;
            int target = Math.Max(minWidth, available);
            int last = list.Columns.Count - 1;
            if (list.Columns[last].Width != target) list.Columns[last].Width = target;
            // 仅当可见宽度足以容纳全部内容时才隐藏横向滚动条；
            // 列过宽需要横向滚动时保留它，避免被抑制后内容无法滚动查看/点击（操作失灵）。
            if (available >= minWidth && list.IsHandleCreated) ShowScrollBar(list.Handle, SbHorz, false);
        }
    }
}
