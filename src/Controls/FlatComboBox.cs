using System.Drawing;
using System.Windows.Forms;

namespace PrinterToolbox.Controls
{
    /// <summary>
    /// Editable flat combo box in the theme's font and colours.
    /// </summary>
    internal sealed class FlatComboBox : ComboBox
    {
        public FlatComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDown;
            FlatStyle = FlatStyle.Flat;
            Font = Theme.UiFont(9.6f);
            BackColor = Color.White;
            ForeColor = Theme.Text;
        }
    }
}
