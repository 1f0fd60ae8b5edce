/*
 * Severity of a log message, from Info up to Error.
 */
namespace PrinterToolbox
{
    internal enum LogLevel
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3
    }
}
