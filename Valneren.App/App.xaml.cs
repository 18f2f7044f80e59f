/*
 * Runs the app as one instance per user session. A second launch signals the first through a named
 * event and quits, while the first builds the service host, seeds the built-in templates, and
 * starts the main window, tray icon, reminders and a six-hourly licence and update check.
 * Unhandled exceptions from the UI thread and from elsewhere are appended to crash.log in the
 * local data folder; UI ones are also shown to the user without ending the process. The tray and
 * main window call back into ShowMain and ExitApp, and OnExit disposes everything that was
 * started. Serilog writes to valneren-<month>.log in the same data folder and is flushed on exit.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Valneren.App.Shell;
using Valneren.App.Templates;
using Valneren.App.Updates;
using Valneren.App.Views;
using Valneren.Core.Licensing;
using Valneren.Core.Region;
using Valneren.Core.Templates;

namespace Valneren.App;

public partial class App : Application
{
    public const string CloseToTrayKey = "close_to_tray";

    /// <summary>
    /// The Local\ prefix puts both kernel objects in the current logon session's namespace, so each
    /// signed-in user gets a separate instance.
    /// </summary>
    private const string InstanceName = "Local\\Valneren.Desktop.Instance";
    private const string ShowEventName = "Local\\Valneren.Desktop.Show";

    private Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;
    private TrayService? _tray;
    private ReminderService? _reminders;
    private System.Windows.Threading.DispatcherTimer? _licenseTimer;
    private static string? _crashLogPath;

    public static AppHost Host { get; private set; } = null!;
    public static bool IsExiting { get; private set; }

    public static TrayService? Tray => ((App)Current)._tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The mutex is created already owned, and isFirst reports whether this process created it
        // or another process in the session already had it.
        _instanceMutex = new Mutex(true, InstanceName, out var isFirst);
        if (!isFirst)
        {
            // The second instance wakes the running one and exits. If the event cannot be opened,
            // for example because the first instance has not created it yet, the signal is lost.
            // OnExit still runs on this path, which is why it null-checks every field.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            Shutdown();
            return;
        }

        // With auto-reset, each Set releases exactly one WaitOne, so one second launch means one
        // show request.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // WaitOne blocks, so it runs on its own background thread that does not keep the process
        // alive, and showing the window is marshalled back to the UI thread.
        var activationThread = new Thread(() =>
        {
            while (_showEvent.WaitOne())
            {
                Dispatcher.BeginInvoke(new Action(() => ShowMain(openCalendar: false)));
            }
        })
        {
            IsBackground = true
        };
        activationThread.Start();

        // When Windows logs off or shuts down, the same exiting flag is raised as by the tray's
        // exit command.
        SessionEnding += (_, _) => IsExiting = true;

        // Единая русская локализация дат ("18 мая 2026 г. в 10:15") для всех окон.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage("ru-RU")));

        // These handlers are attached before the log path is set, so WriteCrashLog ignores
        // anything raised before then because the path is still null.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            WriteCrashLog(args.ExceptionObject as Exception, "вне диспетчера");

        // The folder is created up front because crash.log lives there and the same folder is
        // passed to AppHost.Build.
        var dataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valneren");
        System.IO.Directory.CreateDirectory(dataDir);
        _crashLogPath = System.IO.Path.Combine(dataDir, "crash.log");
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(System.IO.Path.Combine(dataDir, "valneren-.log"), rollingInterval: RollingInterval.Month)
            .CreateLogger();

        Host = AppHost.Build(dataDir);

        // If this fails, the error is logged and startup continues without the built-in templates.
        try
        {
            // Базовые шаблоны регистрируются сразу.
            using var scope = Host.Services.CreateScope();
            BuiltinTemplates.Sync(scope.ServiceProvider.GetRequiredService<ITemplateRepository>());
        }
        catch (Exception ex)
        {
            WriteCrashLog(ex, "базовые шаблоны");
        }

        // The window is created here but not shown yet; ShowMain later finds it through
        // MainWindow.
        var main = new MainWindow();
        MainWindow = main;

        _tray = new TrayService();
        _tray.ShowRequested += openCalendar => ShowMain(openCalendar);
        _tray.ExitRequested += ExitApp;

        // Reminders receive both the host and the tray, so both must exist before Start.
        _reminders = new ReminderService(Host, _tray);
        _reminders.Start();

        // Each tick runs the licence refresh and then the update check, on the UI thread; both
        // methods swallow their own errors.
        _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _licenseTimer.Tick += async (_, _) => { await RefreshLicenseAsync(); await CheckUpdateAsync(); };
        _licenseTimer.Start();
        // Both also start right away without being awaited, so startup does not wait for them.
        _ = RefreshLicenseAsync();
        _ = CheckUpdateAsync();

        // With --tray the app starts hidden and can be reached only from the tray icon or a second
        // launch.
        if (!e.Args.Contains(AutoStart.TrayArg)) main.Show();
    }

    /// <summary>
    /// Passes the assembly version (0.0.0 if there is none) to UpdateChecker. When it returns
    /// non-null info, that info goes to the main window on the UI thread; any failure is silent.
    /// </summary>
    private static async Task CheckUpdateAsync()
    {
        try
        {
            var version = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);
            var info = await UpdateChecker.CheckAsync("Valneren", version);
            if (info is not null)
            {
                await Current.Dispatcher.InvokeAsync(() =>
                    (Current.MainWindow as MainWindow)?.ShowUpdate(info));
            }
        }
        catch
        {
            // обновления — необязательно
        }
    }

    private static async Task RefreshLicenseAsync()
    {
        try
        {
            using var scope = Host.Services.CreateScope();
            var licenses = scope.ServiceProvider.GetRequiredService<LicenseManager>();
            var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0";
            await licenses.TryRefreshAsync("Valneren", version);
            // The refresh may change the status shown in the main window's header.
            Host.Services.GetRequiredService<ViewModels.MainViewModel>().RefreshHeader();
        }
        catch
        {
            // фоновое обновление статуса — без сообщений об ошибке
        }
    }

    /// <summary>
    /// Only a stored value of exactly "0" turns closing to the tray off, and any other value
    /// returned by Get keeps it on. An exception while reading the setting yields false.
    /// </summary>
    public static bool CloseToTray()
    {
        try
        {
            using var scope = Host.Services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<IRegionSettingsRepository>().Get(CloseToTrayKey) != "0";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing unless the main window is a MainWindow. Otherwise it shows the window, restores
    /// it if minimized, activates it, and switches to the calendar when asked.
    /// </summary>
    public void ShowMain(bool openCalendar)
    {
        if (MainWindow is not MainWindow main)
        {
            return;
        }

        main.Show();
        if (main.WindowState == WindowState.Minimized)
        {
            main.WindowState = WindowState.Normal;
        }
        main.Activate();

        if (openCalendar)
        {
            main.OpenCalendar();
        }
    }

    /// <summary>
    /// IsExiting is set before Shutdown so it is already true while windows close.
    /// </summary>
    private void ExitApp()
    {
        IsExiting = true;
        Shutdown();
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog(e.Exception, "в обработчике UI");
        System.Windows.MessageBox.Show(
            $"Произошла ошибка:\n\n{e.Exception.Message}\n\nПодробности записаны в:\n{_crashLogPath}",
            "Smart Notary",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Marking the exception handled keeps the app running after the message instead of
        // terminating.
        e.Handled = true;
    }

    /// <summary>
    /// Appends a block with the timestamp, the origin label and the exception's full text. It
    /// returns quietly when there is no exception or the log path is not set yet.
    /// </summary>
    private static void WriteCrashLog(Exception? exception, string origin)
    {
        if (exception is null || _crashLogPath is null)
        {
            return;
        }

        try
        {
            File.AppendAllText(
                _crashLogPath,
                $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({origin}) ==={Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // журнал ошибок не должен приводить к новой ошибке
        }
    }

    /// <summary>
    /// The reminders and the tray are disposed before the host they were given, and disposing the
    /// mutex frees the instance name for the next launch.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _reminders?.Dispose();
        _tray?.Dispose();
        _showEvent?.Dispose();
        _instanceMutex?.Dispose();
        Host?.Dispose();
        Log.CloseAndFlush();

        base.OnExit(e);
    }
}
