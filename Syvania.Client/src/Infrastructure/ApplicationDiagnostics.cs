/*
 * Routes exceptions from the WPF dispatcher, the application domain and unobserved tasks into one
 * path. Each exception goes to WindowsDiagnosticReporting.Capture with a severity and a component
 * chosen from its context string, and is then appended as text to a size-capped log file. All file
 * writes go through one lock and swallow their own failures. Initialize attaches the handlers and
 * is meant to run once at startup, because calling it again would attach every handler twice.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Syvania.Client.Infrastructure;

public static class ApplicationDiagnostics
{
    /// <summary>
    /// 2 MiB is 2,097,152 bytes; once the log reaches this size it is moved aside before the next
    /// append.
    /// </summary>
    private const long MaximumLogLength = 2 * 1024 * 1024;
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Works as a 0/1 flag so that only one error dialog is open at a time; it is swapped with
    /// Interlocked because MessageBox runs a nested message loop in which further dispatcher
    /// exceptions can arrive.
    /// </summary>
    private static int _showingError;

    public static void Initialize(Application application)
    {
        application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        // ExceptionObject is typed as object, so a payload that is not an Exception is wrapped
        // using its string form.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogException(
                "Unhandled application-domain exception",
                e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogException("Unobserved background exception", e.Exception);
            e.SetObserved();
        };
    }

    public static void Log(string message)
    {
        try
        {
            lock (SyncRoot)
            {
                ApplicationPaths.EnsureDataFolder();
                // Rotation runs inside the lock, so no other writer can append between the size
                // check and the move.
                RotateIfNeeded();
                File.AppendAllText(
                    ApplicationPaths.DiagnosticLogPath,
                    $"{DateTimeOffset.Now:O}  {message}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch
        {
            // Diagnostics must never become the reason an application operation fails.
        }
    }

    public static void LogException(string context, Exception exception)
    {
        var pushedException = exception;
        // Only the application-domain context counts as Fatal, and any other string is Error. For
        // example, "Synchronization failed" gives Error with the Synchronization component, while
        // an unrecognised context falls through to UserInterface.
        var severity = context == "Unhandled application-domain exception"
            ? Syvania.Core.Diagnostics.DiagnosticSeverity.Fatal
            : Syvania.Core.Diagnostics.DiagnosticSeverity.Error;
        var component = context switch
        {
            "Application startup failed" => Syvania.Core.Diagnostics.DiagnosticComponent.Startup,
            "Sign-in restart failed" => Syvania.Core.Diagnostics.DiagnosticComponent.Authentication,
            "Unobserved background exception" => Syvania.Core.Diagnostics.DiagnosticComponent.Synchronization,
            "Synchronization failed" => Syvania.Core.Diagnostics.DiagnosticComponent.Synchronization,
            "Communication operation failed" => Syvania.Core.Diagnostics.DiagnosticComponent.Communication,
            _ => Syvania.Core.Diagnostics.DiagnosticComponent.UserInterface
        };
        WindowsDiagnosticReporting.Capture(pushedException, severity, component);
        Log($"{context}{Environment.NewLine}{exception}");
    }

    private static void OnDispatcherUnhandledException(
        object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        LogException("Unhandled user-interface exception", e.Exception);
        // Marking the exception handled keeps the dispatcher from ending the application once it
        // has been logged.
        e.Handled = true;

        // While a dialog is already showing, later exceptions are still logged, but no second box
        // opens.
        if (Interlocked.Exchange(ref _showingError, 1) != 0)
        {
            return;
        }

        try
        {
            MessageBox.Show(
                "Ein unerwarteter Darstellungsfehler wurde abgefangen. "
                + "Ihre bereits gespeicherten Daten bleiben erhalten.\n\n"
                + "Ein Fehlerprotokoll wurde angelegt.",
                "Syvania",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Resetting in finally lets later exceptions show a dialog even if Show itself throws.
            Interlocked.Exchange(ref _showingError, 0);
        }
    }

    private static void RotateIfNeeded()
    {
        var logPath = ApplicationPaths.DiagnosticLogPath;
        // A log of 2,100,000 bytes exceeds the cap and is renamed; a missing file, or one under
        // 2,097,152 bytes, is left as it is.
        if (!File.Exists(logPath) || new FileInfo(logPath).Length < MaximumLogLength)
        {
            return;
        }

        var previousLogPath = logPath + ".previous";
        // Overwrite replaces the earlier .previous file, so at most one older log is kept beside
        // the current one.
        File.Move(logPath, previousLogPath, overwrite: true);
    }
}
