/*
 * Installs process-wide handlers for unhandled exceptions from the UI dispatcher, the AppDomain
 * and unobserved tasks, appending each one with a category tag to crash.log in the config data
 * directory. The constructor also sets the UI culture from saved config, falling back to English
 * if loading fails. Dispatcher errors are additionally shown in a localized message box.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using TheBoardOfEarrape.Services;

namespace TheBoardOfEarrape;

public partial class App : Application
{
    // Crash / fatal-error log.
    private static readonly string LogDir = ConfigService.DataDir;
    private static readonly string CrashLog = Path.Combine(LogDir, "crash.log");

    public App()
    {
        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
        TaskScheduler.UnobservedTaskException += OnTaskException;
        // Apply the persisted UI language before any window picks up translated strings.
        try { LocalizationService.SetCulture(ConfigService.Load().Language); }
        catch { LocalizationService.SetCulture("en"); }
    }

    private void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception, "DISPATCHER");
        try
        {
            MessageBox.Show(LocalizationService.T("Crash.BodyFmt", CrashLog, e.Exception.GetType().Name, e.Exception.Message),
                LocalizationService.T("Crash.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { }
        // Marking it handled stops WPF from shutting the app down after a UI-thread exception.
        e.Handled = true;
    }

    private void OnDomainException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may be a non-Exception object; those are not logged.
        if (e.ExceptionObject is Exception ex)
        {
            Log(ex, e.IsTerminating ? "FATAL" : "DOMAIN");
        }
    }

    private void OnTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log(e.Exception, "TASK");
        // Marks the exception observed so the runtime treats it as handled.
        e.SetObserved();
    }

    private static void Log(Exception ex, string category)
    {
        try
        {
            // Creating the directory first lets the first crash write the log even before any data
            // exists.
            Directory.CreateDirectory(LogDir);
            File.AppendAllText(CrashLog,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{category}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { /* logging must not throw */ }
    }
}
