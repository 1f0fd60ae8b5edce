/*
 * Contract for a page that reacts when it becomes active.
 */
namespace PrinterToolbox
{
    internal interface IActivatablePage
    {
        void OnActivated();
    }
}
