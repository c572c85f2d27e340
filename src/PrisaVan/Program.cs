/*
 * Starts the tray agent as a single instance across sessions. A second launch signals the running
 * copy to show its main window and then exits. The first launch installs error logging, runs the
 * tray context, and answers each later signal by showing the window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrisaVan;

internal static class Program
{
    private const string MutexName = @"Global\DraraTec.PrisaVan.Agent";
    private const string ShowEventName = @"Global\DraraTec.PrisaVan.ShowWindow";
    internal static bool StartedByWindows { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        // Set when any argument equals --startup, ignoring case, and exposed to other code through
        // StartedByWindows.
        StartedByWindows = args.Any(arg => string.Equals(arg, "--startup", StringComparison.OrdinalIgnoreCase));
        // CatchException sends user-interface thread exceptions to the ThreadException handler
        // below instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => FileLogger.Error("Unhandled user-interface error.", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => FileLogger.Error("Unhandled application error.", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            FileLogger.Error("Unobserved background error.", e.Exception);
            // Marking the exception observed stops the runtime from escalating it after it has
            // been logged.
            e.SetObserved();
        };

        // The event is opened before the mutex, so a second instance can signal it. Because it
        // auto-resets, each Set wakes the waiter once.
        using var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        using var mutex = new Mutex(true, MutexName, out var created);
        // created is false when another process already owns the name, so this copy only forwards
        // the show request.
        if (!created)
        {
            showRequest.Set();
            return;
        }

        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using var context = new TrayApplicationContext();
            // Waits on the thread pool with no timeout and re-arms after each signal, so every
            // later launch calls ShowMainWindow from a pool thread.
            var waiter = ThreadPool.RegisterWaitForSingleObject(showRequest, (_, _) => context.ShowMainWindow(), null, -1, false);
            // Unregistering in finally runs before the context is disposed at the end of the try
            // block, so no signal reaches a disposed context.
            try { Application.Run(context); }
            finally { waiter.Unregister(null); }
        }
        catch (Exception ex)
        {
            FileLogger.Error("PrisaVan stopped unexpectedly.", ex);
            MessageBox.Show("PrisaVan encountered an unexpected error. Details were written to its log.", "PrisaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
