using System.Drawing;
using System.Windows.Forms;

namespace PrinterToolbox.Controls
{
    /// <summary>
    /// Card with a title row (title, then any header controls beside it) above a content panel.
    /// </summary>
    internal sealed class SectionCard : CardPanel
    {
        private readonly Panel _header = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.White };
        private readonly Label _title;

        public SectionCard(string title)
        {
            _title = UiKit.Section(title);
            Content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10, 0, 10, 6) };
            _header.Controls.Add(_title);
            _header.Layout += (_, __) => LayoutHeader();
            Controls.Add(Content);
            Controls.Add(_header);
        }

        public Panel Content { get; }

        public string Title
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }

        public void AddHeaderControl(Control control, Padding margin)
        {
            control.Margin = margin;
            _header.Controls.Add(control);
        }

        private void LayoutHeader()
        {
            int x = 10;
            foreach (Control control in _header.Controls)
            {
                x += control.Margin.Left;
                control.Location = new Point(x, (_header.Height - control.Height) / 2);
                x += control.Width + control.Margin.Right;
            }
        }
    }
}
