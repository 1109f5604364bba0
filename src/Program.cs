/*
 * Starts the desktop app: unhandled exceptions from the UI thread, other threads and unobserved
 * tasks are logged, then the main form runs until it closes.
 */
namespace TalkPanelDesk;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Errors in the user interface go into the log as well as to the user.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Because of CatchException mode, UI-thread exceptions land here and the app keeps
        // running.
        Application.ThreadException += (_, e) =>
        {
            Log.Crash(e.Exception, "UI");
            MessageBox.Show("Something went wrong in List Desk:\r\n\r\n" + e.Exception.Message,
                "List Desk", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Objects that are not an Exception go unlogged.
            if (e.ExceptionObject is Exception ex) Log.Crash(ex, "background");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "unobserved task");
            e.SetObserved();
        };

        ApplicationConfiguration.Initialize();
        Log.Info("List Desk " + Updater.CurrentDisplay + " started");
        Application.Run(new DeskForm());
    }
}
