/*
 * Starts the client as a single instance. A named mutex decides whether this process is the first;
 * a later start forwards its protocol link, or a focus link, over IPC and exits. The first
 * instance builds the services and view models by hand, registers the protocol handler and shows
 * the main window. It then starts the IPC server, whose messages bring the window forward and go
 * to MainViewModel.HandleProtocolAsync. OnExit stops that server and releases the mutex.
 */
using System.Windows;
using System.Windows.Threading;
using ZalriNex.Client.Services;
using ZalriNex.Client.ViewModels;
using ZalriNex.Core.Services;

namespace ZalriNex.Client;

/// <summary>
/// The start: one instance only (a second start hands its zalrinex:// link, or zalrinex://focus,
/// to the first through the IPC pipe), the real services and view models, and the main window.
/// </summary>
public partial class App : Application
{
    private Mutex? _singleInstance;
    private IpcServer? _ipc;
    private ActivityLog? _log;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Takes the first argument that parses as a protocol link and skips others such as
        // --minimized; with no link the value is null.
        var link = e.Args.FirstOrDefault(arg => ProtocolUriParser.Parse(arg) != null);

        _singleInstance = new Mutex(initiallyOwned: true, @"Local\ZalriNex_SingleInstance", out var createdNew);
        // createdNew is false when another process in this session already holds the named mutex,
        // and that process is the one that must receive the link.
        if (!createdNew)
        {
            // This process never owned the mutex, so it is disposed and cleared here; OnExit then
            // has nothing to release, and ReleaseMutex on a mutex that is not owned would throw.
            _singleInstance.Dispose();
            _singleInstance = null;
            // Without a link of its own, this start sends the focus link so that the running
            // instance's window comes forward.
            await IpcClient.SendAsync(link ?? ProtocolUriParser.Scheme + "://focus");
            Shutdown();
            return;
        }

        AppPaths.EnsureCreated();
        var settings = new SettingsService();
        var session = new SessionStore();
        var api = new ZalriNexApiClient(settings, session);
        var backups = new BackupService();
        var discovery = new SavegameDiscoveryService(settings);
        var sync = new TruckSyncService(backups);
        var log = _log = new ActivityLog();
        var account = new AccountState(api, session);
        var update = new UpdateState(api, log);
        var main = new MainViewModel(
            settings,
            log,
            account,
            new GarageViewModel(settings, discovery, sync, api, session, log),
            new ActivityViewModel(log),
            new BackupsViewModel(backups, log),
            new SettingsViewModel(settings, account, log, update),
            new LoginGateViewModel(account, settings, log),
            update);
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        try
        {
            if (!ProtocolRegistration.IsRegistered())
            {
                ProtocolRegistration.Register();
            }
        }
        catch (Exception ex)
        {
            // A failed registration only logs a warning, and start-up goes on.
            log.Warning("The zalrinex:// protocol could not be registered: " + ErrorText.Describe(ex));
        }

        var window = new MainWindow(main);
        MainWindow = window;
        // The window starts minimized only when the argument and the setting are both present.
        if (e.Args.Contains("--minimized") && settings.Current.StartMinimized)
        {
            window.WindowState = WindowState.Minimized;
        }

        window.Show();

        // The server starts after the window exists, so every message has a window to raise. Its
        // handler runs on the dispatcher because the window and the view model belong to the UI
        // thread.
        _ipc = new IpcServer();
        _ipc.MessageReceived += (_, message) => Dispatcher.InvokeAsync(async () =>
        {
            window.BringToFront();
            await main.HandleProtocolAsync(message);
        });
        _ipc.Start();

        // Initialization is awaited before the command-line link is handled, so that link meets an
        // initialized view model. Links arriving over IPC meanwhile are not held back by this
        // await.
        await main.InitializeAsync();
        if (link != null)
        {
            await main.HandleProtocolAsync(link);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Blocks for at most two seconds while the IPC server closes. The mutex was created owned
        // on this same UI thread, which ReleaseMutex requires.
        _ipc?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _log?.Error("Unexpected error: " + ErrorText.Describe(e.Exception));
        // Marking the exception as handled keeps the application running; the error is only
        // written to the activity log.
        e.Handled = true;
    }
}
