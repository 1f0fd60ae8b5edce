/*
 * Lifecycle of a step: pending, running, or one of four outcomes.
 */
namespace PrinterToolbox.Services
{
    internal enum StepState
    {
        Pending = 0,
        Running = 1,
        Success = 2,
        Warning = 3,
        Failed = 4,
        Skipped = 5
    }
}
