using System.Windows.Forms;
using AutoIngest.Core;
using AutoIngest.Engine;

namespace AutoIngest.App;

static class Program
{
    /// <summary>
    /// Held in a static field for the life of Main so the named mutex stays owned while the app
    /// runs.
    /// </summary>
    static Mutex? _mutex;

    [STAThread]
    static void Main()
    {
        // A named system-wide mutex; only the first process creates it, and later launches see
        // createdNew false.
        _mutex = new Mutex(true, "AutoIngest_SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show("AutoIngest is already running.", "Already Running",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Catch any exception that would otherwise kill the process without
        // a trace.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                FileLogger.LogException("AppDomain unhandled exception", ex);
        };
        Application.ThreadException += (_, e) =>
        {
            FileLogger.LogException("UI thread unhandled exception", e.Exception);
        };
        // Routes UI-thread exceptions to ThreadException instead of terminating, so they are
        // logged and the app keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        // Blocks until the main form closes.
        Application.Run(new MainForm());
    }
}
