using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets net48 compile records and init-only setters.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}

namespace PrinterToolbox
{
    /// <summary>
    /// What net48 and Mono lack but the program calls: DPI reading, an overwriting move, and the
    /// newer framework methods used as extension methods.
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// Mono has no Control.DeviceDpi, so the DPI is read from a Graphics of the form.
        /// </summary>
        public static float GetDpi(Form form)
        {
            using (Graphics graphics = form.CreateGraphics())
            {
                return graphics.DpiX;
            }
        }

        public static void MoveFile(string source, string destination)
        {
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }

        public static bool Contains(this string value, string part, StringComparison comparison)
        {
            return value.IndexOf(part, comparison) >= 0;
        }

        public static async Task<T> WaitAsync<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<T>();
            using (cancellationToken.Register(() => cancelled.TrySetCanceled(cancellationToken)))
            {
                return await await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
            }
        }

        public static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) != task) throw new TimeoutException();
            return await task.ConfigureAwait(false);
        }

        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken)
        {
            var exited = new TaskCompletionSource<bool>();
            process.EnableRaisingEvents = true;
            process.Exited += (_, __) => exited.TrySetResult(true);
            if (process.HasExited) exited.TrySetResult(true);
            cancellationToken.Register(() => exited.TrySetCanceled(cancellationToken));
            return exited.Task;
        }
    }
}
