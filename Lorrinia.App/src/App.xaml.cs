/*
 * Runs the WPF application's lifetime around a tray icon, a main window and an alternate minimized
 * window. OnStartup builds the service container and installs exception logging. It then creates
 * the main window, which is shown unless the minimized argument is passed, registers the URI
 * scheme, starts a loopback listener that later instances send commands to, and creates the tray
 * icon. _showMinimized is the shared switch that decides which window a tray click or a forwarded
 * command brings up, and it follows the main window's visibility. A window-message hook on the
 * main window handles session end and resume from sleep, and OnExit tears everything down in a
 * fixed order.
 */
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using Lorrinia.App.Settings;
using Lorrinia.App.Utilities;
using Lorrinia.App.Views;
using Lorrinia.App.Windows;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Utilities.WMI;
using Lorrinia.Services;
using Lorrinia.SharedResources.Styles;
using Lorrinia.ViewModels.Common;
using VPNManager.WireGuard;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using EventArgs = System.EventArgs;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace Lorrinia.App;

/// <summary>
/// Console output is routed here at startup; the string overloads of Write and WriteLine discard
/// the text, so Console.Write and Console.WriteLine calls with a string produce no output.
/// </summary>
public class DebugTextWriter : TextWriter {
    public override Encoding Encoding => Encoding.Default;

    public override void Write(string? value) {
    }

    public override void WriteLine(string? value) {
    }
}

public partial class App: System.Windows.Application {
    private NotifyIcon? _notifyIcon;
    private ConfigurationController? _configurationController;
    private ToolStripMenuItem _closeButton { get; set; }

    private CancellationTokenSource? _cancellationTokenSource;

    private IVpnService? _vpnService;

    public MinimizedWindow MinimizedWindow { get; private set; } = null!;

    private MainWindow? _mainWindow;
    /// <summary>
    /// True when the minimized window, not the main window, is the one to bring forward; set from
    /// the startup argument, then tracked from main window visibility and cleared when quitting
    /// from the tray.
    /// </summary>
    private bool _showMinimized;
    /// <summary>
    /// Guards HookMainWindowsMessages so the WndProc hook is added once, however often the window
    /// is shown.
    /// </summary>
    private bool _isListening;

    /// <summary>
    /// Window message and power broadcast event codes matched in WndProc.
    /// </summary>
    const int WM_QUERYENDSESSION = 0x11;
    const int WM_POWERBROADCAST = 0x0218;
    const int PBT_APMSUSPEND = 0x4;
    const int PBT_APMRESUMESUSPEND = 0x7;
    [DllImport("kernel32.dll")]
    static extern bool GetProcessShutdownParameters(out uint level, out uint flags);

    [DllImport("kernel32.dll")]
    static extern bool SetProcessShutdownParameters(uint level, uint flags);

    /// <summary>
    /// Flag for SetProcessShutdownParameters telling the system to end the process at shutdown
    /// without showing a retry dialog.
    /// </summary>
    const uint SHUTDOWN_NORETRY = 0x1u;

    private HwndSource? _hwndSource;

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);

        FontLoader.Apply();

        // Keeps the current shutdown priority level and only replaces the flags; if the current
        // parameters can't be read, nothing is changed.
        if (GetProcessShutdownParameters(out var level, out var flags)) {
            SetProcessShutdownParameters(level, SHUTDOWN_NORETRY);
        }
        Console.SetOut(new DebugTextWriter());
        OperatingSystemDataUtility.Initialize();

        // Services must be built before repositories are initialized and before any ServiceLocator
        // lookup, including the logger used just below.
        var services = new ServiceCollection();
        services.ConfigureAppServices();
        services.ConfigureMVVM();
        ServiceLocator.BuildServices(services);

        ServiceLocator.InitializeRepositories();

        // Exception handlers are installed before the first log line, so failures from here on are
        // logged.
        SetupExceptionHandling();
        ServiceLocator.GetLogger().LogAsync("==== SESSION START ====");
        _configurationController = new ConfigurationController();

        // The main window is created in every case, because the minimized window is built around
        // it later.
        MainWindow = new MainWindow();

        // With the minimized argument the main window stays hidden and unhooked;
        // OnAppLoadCompleted or a tray click later shows the minimized window instead.
        if (e.Args.Contains(ApplicationConstants.MinimizedArg)) _showMinimized = true;
        else {
            _showMinimized = false;
            MainWindow.Show();
            // The hook needs a window handle, so it is attached only after Show.
            HookMainWindowsMessages();
        }

        PrepareUriScheme();
        ListenForOtherInstances();
        Initialize();
        VpnConfigFilesCleanup();
    }

    protected override void OnExit(ExitEventArgs e) {
        // The message hook is removed first so WndProc gets no further messages during teardown.
        if (_hwndSource is not null) {
            _hwndSource.RemoveHook(WndProc);
            _hwndSource = null;
        }

        // Assumes OnStartup ran to the end, since all these fields are set there. The listener
        // thread checks the cancellation only between connections, so it stops after the
        // connection it is waiting on.
        _cancellationTokenSource!.Cancel();
        _vpnService!.InvokeDisconnectEvent(this);
        _vpnService!.Disconnect();
        _configurationController!.SaveSettings();
        _notifyIcon!.Dispose();
        OpenVPNCleanUp();

        // Never hang on shutdown — cap the wait and force exit when needed.
        if (!ViewModelLocator.Instance.AppViewModel.Shutdown().Wait(TimeSpan.FromSeconds(5))) {
            ServiceLocator.GetLogger().LogErrorAsync("AppViewModel.Shutdown timed out after 5s — forcing exit.");
            Environment.Exit(0);
        }

        base.OnExit(e);
    }

    #region Event Handlers
    /// <summary>
    /// Subscribes the one-time load handler, creates the tray icon with a Quit menu item and a
    /// left-click handler, then resolves the VPN service and starts service initialization on a
    /// background task without awaiting it. The icon path is relative, so it resolves against the
    /// current directory, which Program sets to the application folder.
    /// </summary>
    private void Initialize() {
        LoadCompleted += OnAppLoadCompleted;

        _notifyIcon = new NotifyIcon {
            Visible = true,
            Icon = new System.Drawing.Icon("Icon.ico"),
            ContextMenuStrip = new ContextMenuStrip { ShowImageMargin = false }
        };

        _closeButton = new ToolStripMenuItem("Quit");
        _notifyIcon.ContextMenuStrip.Items.Add(_closeButton);
        _closeButton.Click += OnCloseClick;
        _notifyIcon.MouseDown += OnIconMouseDown;

        _vpnService = ServiceLocator.GetVpnService();
        _configurationController.Initialize();
        _ = Task.Run(ServiceLocator.InitializeServicesAsync);
    }

    /// <summary>
    /// Each handler logs through LogUnhandledException; dispatcher exceptions are marked handled so
    /// the UI thread keeps running, and unobserved task exceptions are marked observed.
    /// </summary>
    private void SetupExceptionHandling() {

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

        DispatcherUnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
                e.Handled = true;
            };

        TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
                e.SetObserved();
            };
    }

    /// <summary>
    /// The message is first built without the assembly name, so if the reflection lookup throws,
    /// the finally block still logs the plain message; the log call is not awaited.
    /// </summary>
    private void LogUnhandledException(Exception exception, string source) {
        ILogger logger = ServiceLocator.GetLogger();
        string message = $"Unhandled exception ({source})\n{exception}";

        try {
            var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            message = $"Unhandled exception ({source})\nAssembly: {assemblyName.Name}\n{exception}";
        } catch {
            // ignored
        } finally {
            logger.LogErrorAsync(message);
        }
    }

    /// <summary>
    /// Runs a background thread that accepts loopback connections from later instances of the app.
    /// Each connection carries one line: the activate message brings up the current window, the
    /// shutdown message shuts the app down, and anything else is parsed as a JSON SignInContext and
    /// passed to the auth service. Work touching UI or view models is marshalled with
    /// Dispatcher.Invoke.
    /// </summary>
    private void ListenForOtherInstances() {
        try {
            _cancellationTokenSource = new CancellationTokenSource();
            var thread = new Thread(() => {
                // Port 0 lets the system pick a free port; it is stored in the registry and given
                // to the always-on service so other processes can find this instance.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                RegistryUtility.SaveAppLockTcpPort(port);
                ServiceLocator.GetAlwaysOnService().SetAppLockTcpPort(port);
                while (!_cancellationTokenSource.Token.IsCancellationRequested) {
                    using TcpClient client = listener.AcceptTcpClient();
                    using NetworkStream clientStream = client.GetStream();
                    using StreamReader reader = new StreamReader(clientStream);

                    // A client that resets the connection before sending a whole line is skipped,
                    // so the listener keeps serving later instances.
                    string? command;
                    try {
                        command = reader.ReadLine();
                    } catch (IOException) {
                        continue;
                    }
                    // A connection closed before any line arrives yields null and is skipped.
                    if (command is null)
                        continue;

                    if (command.Equals(ApplicationConstants.ActivateMsg)) {
                        Dispatcher.Invoke(() => {
                            // Acts as a left click on the tray icon, bringing up whichever window
                            // _showMinimized selects.
                            OnIconMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                        });
                        continue;
                    }

                    if (command.Equals(ApplicationConstants.ShutdownMsg)) {
                        Dispatcher.Invoke(() => { ViewModelLocator.Instance.AppViewModel.Shutdown(); });
                        continue;
                    }

                    try {
                        // Malformed JSON or a null result is caught below and logged, and the loop
                        // goes on to the next connection.
                        var context = JsonSerializer.Deserialize<SignInContext>(JsonDocument.Parse(command)) ?? throw new InvalidOperationException("Context is null");
                        Dispatcher.Invoke(() => {
                            ServiceLocator.GetAuthService().ReceivedSignInResponse(context);
                            if (_showMinimized) {
                                MinimizedWindow.Activate();
                                return;
                            }
                            MainWindow!.Activate();
                        });
                    } catch (Exception ex) {
                        ServiceLocator.GetLogger().LogErrorAsync("Failed to handle the sign-in response: " + ex.GetFullMessage());
                    }
                }
            }) {
                // A background thread does not keep the process alive while blocked in
                // AcceptTcpClient.
                IsBackground = true
            };
            thread.Start();
        } catch { }
    }

    /// <summary>
    /// When no one is signed in, the app shuts down directly; otherwise the main window is brought
    /// up and the sidebar's quit command runs there, so that flow takes place in the main window.
    /// </summary>
    private void OnCloseClick(object? sender, System.EventArgs e) {
        if (ServiceLocator.GetAuthService().State == AuthState.None) {
            ViewModelLocator.Instance.AppViewModel.Shutdown();
        } else {
            Dispatcher.Invoke(() => {
                // Clearing the switch first makes OnIconMouseDown pick the main window rather than
                // the minimized one.
                _showMinimized = false;
                if (MinimizedWindow?.IsVisible == true)
                    MinimizedWindow.Hide();
                OnIconMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            });
            ViewModelLocator.Instance.AppViewModel.SidebarViewModel.QuitCommand.Execute(this);
        }
    }

    /// <summary>
    /// Builds the minimized window around the existing main window once, hooks its visibility so
    /// _showMinimized follows it, shows the selected window, then unsubscribes so this runs a
    /// single time.
    /// </summary>
    private void OnAppLoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e) {
        if (MinimizedWindow is null) {
            var window = Windows.OfType<MainWindow>().FirstOrDefault();
            if (window is not null) {
                _mainWindow = window;
                _mainWindow.IsVisibleChanged += OnMainWindowVisibilityChanged;
                MinimizedWindow = new MinimizedWindow(_mainWindow);
            }
        }
        if (_showMinimized) {
            MinimizedWindow.Show();
            MinimizedWindow.Activate();
        } else {
            MainWindow!.Show();
            MainWindow.Activate();
            HookMainWindowsMessages();
        }

        LoadCompleted -= OnAppLoadCompleted;
    }

    /// <summary>
    /// Only left clicks act; right clicks are left to the tray context menu. Missing windows are
    /// created lazily, a visible window is restored from minimized, a hidden one is shown, and the
    /// hook call does nothing after the first time.
    /// </summary>
    private void OnIconMouseDown(object? sender, MouseEventArgs e) {
        try {
            if (!e.Button.Equals(MouseButtons.Left))
                return;

            if (_showMinimized) {
                if (MinimizedWindow is null) {
                    MainWindow? window = Windows.OfType<MainWindow>().FirstOrDefault();
                    _mainWindow ??= window ?? new MainWindow();
                    MinimizedWindow = new MinimizedWindow(_mainWindow);
                }
                if (MinimizedWindow.IsVisible) {
                    MinimizedWindow.WindowState = WindowState.Normal;
                } else {
                    MinimizedWindow.Show();
                }
                MinimizedWindow.Activate();
            } else {
                if (MainWindow is null)
                    MainWindow = new MainWindow();
                if (MainWindow.IsVisible) {
                    MainWindow.WindowState = WindowState.Normal;
                } else {
                    MainWindow.Show();
                }
                MainWindow.Activate();
                HookMainWindowsMessages();
            }
        } catch (Exception ex) {
            var logger = ServiceLocator.GetLogger();
            logger.LogErrorAsync("Error in OnIconMouseDown: " + ex.GetFullMessage());
        }
    }

    /// <summary>
    /// Example: closing the main window cancels the close and hides it, so IsVisible turns false
    /// and _showMinimized becomes true; the next tray click then opens the minimized window.
    /// </summary>
    private void OnMainWindowVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e) {
        if (sender is Window { IsVisible: var isVisible })
            _showMinimized = !isVisible;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
        var exception = (Exception)e.ExceptionObject;
    }
    #endregion
    #region Helper Functions

    /// <summary>
    /// Deletes .ovpn files in the application folder and removes the OpenVPN TAP adapter; every
    /// failure is swallowed, and the per-file catch keeps one locked file from stopping the rest.
    /// </summary>
    private void OpenVPNCleanUp() {
        try {
            var files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.ovpn");
            foreach (var file in files) {
                try { File.Delete(file); } catch (Exception) { }
            }

            var openVpnDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPN");
            VPNManager.Common.TapHelpers.AdapterController.DeleteTapAdapter(openVpnDir, VPNManager.Common.TapHelpers.AdapterController.OvpnAdapterName);
        } catch (Exception) { }
    }

    private void VpnConfigFilesCleanup() {
    }

    #region Windows Message Listening (WndProc)
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) {
        switch (msg) {
            // Returning 1 allows the session to end, and starting application shutdown lets OnExit
            // run its cleanup before logoff or shutdown.
            case WM_QUERYENDSESSION:
                handled = true;
                Current.Shutdown();
                return (nint)1;

            case WM_POWERBROADCAST:
                // On resume from sleep, the VPN state is read when this message arrives, then
                // after a 1.5 s delay the connection is re-established if that state counted as
                // active. The work runs off the UI thread, so the message handling returns at
                // once.
                if (wParam.ToInt32() == PBT_APMRESUMESUSPEND) {
                    handled = true;
                    _ = Task.Run(async () => {
                        var statePriorSuspend = _vpnService!.State;
                        await Task.Delay(1500);
                        if (statePriorSuspend.IsActive()) _vpnService!.Reconnect(this);
                    });
                }
                break;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Attaches WndProc to the main window's messages; it needs the window's handle, so callers
    /// invoke it only once the window has been shown.
    /// </summary>
    private void HookMainWindowsMessages() {
        if (_isListening) return;
        _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(MainWindow!).Handle);
        _hwndSource!.AddHook(WndProc);
        _isListening = true;
    }
    #endregion

    /// <summary>
    /// Passes the running executable's path to RegistryUtility.Scheme; any failure is ignored so
    /// startup continues.
    /// </summary>
    private static void PrepareUriScheme() {
        try {
            RegistryUtility.Scheme(Environment.ProcessPath!);
        } catch { }
    }
    #endregion
}
