/*
 * Members that the other files call and that net48 does not have, added as extension members so
 * that their callers stay as they are.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DaemonMaid
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }

    public static class Net48
    {
        extension(Application)
        {
            /// <summary>
            ///  net48 takes its DPI awareness from the application manifest, so there is nothing to set.
            /// </summary>
            public static void SetHighDpiMode(HighDpiMode mode) { }
        }

        extension(PipeOptions)
        {
            // The framework's own value, which Mono's pipes accept.
            public static PipeOptions CurrentUserOnly => (PipeOptions)0x20000000;
        }

        extension(Stream stream)
        {
            public int Read(byte[] buffer) => stream.Read(buffer, 0, buffer.Length);

            public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
        }

        extension(string text)
        {
            public string[] Split(string separator) => text.Split(new[] { separator }, System.StringSplitOptions.None);
        }

        extension(Process process)
        {
            /// <summary>
            ///  Completes once the process has ended and its Exited handlers have run. WaitForExit
            ///  raises Exited itself unless another thread already is, inside a lock on the
            ///  process; taking that lock waits for those handlers to finish. Mono's thread-pool
            ///  watch may still be about to raise Exited, and would raise it again once Close has
            ///  cleared the raised flag, so the watch is turned off before the task completes.
            /// </summary>
            public Task WaitForExitAsync() => Task.Run(() =>
            {
                process.WaitForExit();
                lock (process) { }
                process.EnableRaisingEvents = false;
            });
        }
    }
}
