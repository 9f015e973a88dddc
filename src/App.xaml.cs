/*
 * Starts and stops the WPF application, adding an optional single-process guard and process-wide
 * exception logging. Launching with --start-in-tray, or having the SingleManagerInstance setting
 * on, makes startup claim a named mutex. A second process that finds the name already held ends
 * with code 0, showing a notice only when it was not started for the tray. The first process keeps
 * the mutex until OnExit disposes it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MobileDeviceManager.Services;

namespace MobileDeviceManager;

public partial class App : Application
{
    /// <summary>
    /// Held only while the single-instance guard is active; it stays null when the guard is off,
    /// failed, or was already taken by another process.
    /// </summary>
    private Mutex _singleManagerMutex;

    /// <summary>
    /// The "Local\\" prefix scopes the mutex to the current Windows session.
    /// </summary>
    private const string SingleManagerMutexName = "Local\\Telbebex_MobileDeviceManager_SingleProcess_4826D0A8";

    protected override void OnStartup(StartupEventArgs e)
    {
        // Closing the last window does not end the process; only an explicit Shutdown call does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Handlers are hooked first so errors in the rest of startup are logged too.
        RegisterGlobalExceptionHandlers();

        var startHidden = Environment.GetCommandLineArgs().Any(a =>
            string.Equals(a, "--start-in-tray", StringComparison.OrdinalIgnoreCase));

        try
        {
            // A tray launch always demands single-instance mode, whatever the saved setting says.
            var wantSingle = startHidden || AppSettings.Load().SingleManagerInstance;
            if (wantSingle)
            {
                _singleManagerMutex = new Mutex(true, SingleManagerMutexName, out var createdNew);
                // createdNew is false when another process already holds the name.
                if (!createdNew)
                {
                    _singleManagerMutex.Dispose();
                    _singleManagerMutex = null;
                    if (!startHidden)
                        MessageBox.Show(
                            "Вече работи екземпляр на Мениджъра на мобилни устройства.\n\n" +
                            "Затвори другия прозорец на програмата или го скрий от трея и го покажи отново.",
                            ProductBranding.WindowsApplicationTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                    Environment.Exit(0);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a settings load error, is reported and startup continues
            // without the guard.
            ManagerLog.Error("Грешка при инициализация на единичен екземпляр.", ex);
            MessageBox.Show(
                "Не успяхме да инициализираме единичен екземпляр:\n" + ex.Message,
                ProductBranding.WindowsApplicationTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        ManagerLog.Info($"Старт на Мениджъра v{ProductBranding.FormatVersionLabel(ProductBranding.AppVersionLabel, ProductBranding.AppHotfixBuild)} " +
                        $"(PID {Environment.ProcessId}{(startHidden ? ", --start-in-tray" : "")}).");
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ManagerLog.Info($"Изход на Мениджъра (код {e.ApplicationExitCode}).");
        _singleManagerMutex?.Dispose();
        _singleManagerMutex = null;
        base.OnExit(e);
    }

    private void RegisterGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            // Falls back to a generic code when the exception is not recognised; Handled keeps the
            // dispatcher running instead of crashing.
            var code = ManagerKnownErrors.TryClassify(args.Exception) ?? "UI_UNHANDLED";
            ManagerLog.ErrorKnown(code, args.Exception, null, TimeSpan.FromSeconds(30));
            args.Handled = true;
            try
            {
                MessageBox.Show(
                    ManagerKnownErrors.FormatShort(code) +
                    "\n\nПодробности: папка logs до Мениджъра.",
                    ProductBranding.WindowsApplicationTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch
            {
                /* UI вече може да е недостъпен */
            }
        };

        // This handler cannot stop termination; it only records the error and whether the runtime
        // is terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            var code = ManagerKnownErrors.TryClassify(ex) ?? "BACKGROUND_UNHANDLED";
            ManagerLog.ErrorKnown(code, ex,
                $"IsTerminating={args.IsTerminating}",
                TimeSpan.Zero);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ManagerLog.ErrorKnown(
                ManagerKnownErrors.TryClassify(args.Exception) ?? "BACKGROUND_UNHANDLED",
                args.Exception,
                null,
                TimeSpan.FromSeconds(60));
            // Marking the exception observed keeps it from escalating further.
            args.SetObserved();
        };
    }
}
