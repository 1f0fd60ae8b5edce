/*
 * Visual variants for ModernButton; UiKit.Button defaults to Secondary.
 */
namespace PrinterToolbox.Controls
{
    internal enum ButtonKind
    {
        Primary = 0,
        Secondary = 1,
        Success = 2,
        Danger = 3
    }
}
