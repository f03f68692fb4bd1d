using Microsoft.Extensions.DependencyInjection;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.EventArgs;
using Lorrinia.Entities.Models.Sockets;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Exceptions;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Utilities.API;

namespace Lorrinia.Services;

/// <summary>
/// Owns the sign-in: the browser sign-in, the stored session, and the services that start with a
/// signed-in user and stop at sign-out. Those services depend on this one, so they are reached
/// through ServiceLocator rather than injected.
/// </summary>
public class AuthService(IConfigurationService configurationService, INotificationService notificationService, INetworkMonitoringService networkMonitoringService) : IAuthService
{
    private readonly IConfigurationService _configurationService = configurationService;
    private readonly INotificationService _notificationService = notificationService;
    private readonly INetworkMonitoringService _networkMonitoringService = networkMonitoringService;
    private SignInContext? _context;
    /// <summary>
    /// Cancelled at sign-out; everything started for the signed-in user runs under it.
    /// </summary>
    private CancellationTokenSource? _signedInCts;
    private bool _subscribedToProfileChanges;

    public AuthState State { get; private set; }

    public event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    public Task OpenSignInWindowAsync()
    {
        ProcessUtility.OpenUrl(App.SignInLink);
        SetState(AuthState.Pending);
        return Task.CompletedTask;
    }

    public void OpenSignUpWindow() => ProcessUtility.OpenUrl(App.SignUpLink);

    public void ReceivedSignInResponse(SignInContext context)
    {
        _ = SignInAsync(context);
    }

    /// <summary>
    /// Restores the stored session, refreshing its token. When the backend can't be reached the
    /// session is kept and refreshed once the internet is back; a refused token signs out.
    /// </summary>
    public async Task InitializeAsync()
    {
        SignInContext? context = null;
        await Step("read stored session", async () =>
        {
            if (await FileUtility.ReadFromFileAsStringAsync(ApplicationConstants.TokenFile) is { } token)
                context = await TokenEncryptionUtility.DecryptSignInContextAsync(token);
        });

        if (context == null)
        {
            SetState(AuthState.None);
            return;
        }

        switch (await AuthRepository.RefreshTokenAsync(context))
        {
            case RefreshTokenResult.Failed:
                DeleteStoredSession();
                SetState(AuthState.None);
                return;
            case RefreshTokenResult.NetworkUnavailable:
                _networkMonitoringService.InternetConnectionStateChanged += RefreshWhenOnline;
                break;
        }
        await SignInAsync(context);
    }

    public async Task<SignInContext> GetSignInContextAsync()
    {
        await Task.CompletedTask;
        return State == AuthState.Ok ? _context! : null!;
    }

    public async Task<bool> UpdateUserConfigAsync()
    {
        if (_context == null || await AuthRepository.GetUserConfigAsync(_context) is not { } userConfig)
            return false;

        _configurationService.LoadSettings(userConfig);
        return true;
    }

    public async Task SignOutAsync(bool reportDeviceSignOut = false)
    {
        var context = _context;
        if (context == null)
            return;

        if (reportDeviceSignOut)
            await Step("report sign-out", () => AuthRepository.SignOutDeviceAsync(context));

        _signedInCts?.SafeCancel();
        _networkMonitoringService.InternetConnectionStateChanged -= RefreshWhenOnline;
        await Step("release always-on", () => ServiceLocator.GetAlwaysOnService().Release());
        await Step("disconnect VPN", () =>
        {
            var vpnService = ServiceLocator.GetVpnService();
            vpnService.InvokeDisconnectEvent(new object());
            vpnService.Disconnect();
        });
        await Step("disconnect socket", () => ServiceLocator.GetSocketService().Disconnect());
        await Step("release networks", () => ServiceLocator.GetNetworksService().Release());
        await Step("release Wi-Fi", () => ServiceLocator.GetWirelessNetworksService().Release());
        _configurationService.Release();

        DeleteStoredSession();
        _context = null;
        Logger.UserEmail = null;
        SetState(AuthState.None);
    }

    public async Task DpcSocketCallback()
    {
        if (_context != null && _signedInCts != null)
            await RunPostureCheckAsync(_context, _signedInCts.Token);
    }

    /// <summary>
    /// The server signed the device out. With a limit the user must sign in again, so the
    /// sign-in page opens once more.
    /// </summary>
    public async Task SignOutSocketCallback(SignOutEvent socketSignOutEvent)
    {
        await SignOutAsync();
        if (socketSignOutEvent is SignOutEvent.SignOutWithLimit or SignOutEvent.AutomaticTimeOut)
        {
            _notificationService.SendNotification(new NotificationContext
            {
                TitleList = ["You were signed out"],
                Message = "Sign in again to continue.",
                Type = NotificationType.Warning,
                Closable = true
            });
            await OpenSignInWindowAsync();
        }
    }

    /// <summary>
    /// Keeps the session, loads the user config, reports Ok, then starts what a signed-in user
    /// needs: the server socket, the networks, the posture check, Wi-Fi watching, always-on and
    /// the tunnel left from the last run.
    /// </summary>
    private async Task SignInAsync(SignInContext context)
    {
        _context = context;
        _signedInCts?.SafeCancel();
        _signedInCts = new CancellationTokenSource();
        var token = _signedInCts.Token;

        await SaveSessionAsync(context);
        Logger.UserEmail = context.User?.Email;
        await Step("load user config", UpdateUserConfigAsync);
        SetState(AuthState.Ok);

        await Step("watch profile changes", () =>
        {
            if (!_subscribedToProfileChanges)
            {
                ServiceLocator.GetSocketService().UserProfileChangedEvent += async (_, _) => await UpdateUserConfigAsync();
                _subscribedToProfileChanges = true;
            }
        });
        await Step("start socket", () => ServiceLocator.GetSocketService().InitializeAsync(token));
        await Step("load networks", () => ServiceLocator.GetNetworksService().InitNetworksAsync());
        await RunPostureCheckAsync(context, token);
        await Step("watch Wi-Fi", () =>
        {
            var wireless = ServiceLocator.GetWirelessNetworksService();
            wireless.WatchWirelessNetworks();
            wireless.RefreshConnectedNetwork();
        });
        await Step("start always-on", () => ServiceLocator.GetAlwaysOnService().Initialize());
        await Step("restore tunnel", () => ServiceLocator.GetVpnService().UpdateStateOnLaunch(State));
    }

    private static Task RunPostureCheckAsync(SignInContext context, CancellationToken token) =>
        Step("posture check", async () =>
        {
            try
            {
                await ServiceLocator.GetDPCService().RunDpcAsync(context, token);
            }
            catch (DpcFailedException)
            {
                // The failure is already shown and reported by the posture check itself.
            }
        });

    private async void RefreshWhenOnline(object? sender, bool online)
    {
        if (!online || _context is not { } context)
            return;

        _networkMonitoringService.InternetConnectionStateChanged -= RefreshWhenOnline;
        switch (await AuthRepository.RefreshTokenAsync(context))
        {
            case RefreshTokenResult.Success:
                await SaveSessionAsync(context);
                break;
            case RefreshTokenResult.Failed:
                await SignOutAsync();
                break;
            default:
                _networkMonitoringService.InternetConnectionStateChanged += RefreshWhenOnline;
                break;
        }
    }

    private void SetState(AuthState state)
    {
        State = state;
        AuthStateChanged?.Invoke(this, new AuthStateChangedEventArgs(state));
    }

    private static Task SaveSessionAsync(SignInContext context) =>
        Step("store session", () => FileUtility.SafeWriteAsync(ApplicationConstants.TokenFile, TokenEncryptionUtility.EncryptSignInContext(context)));

    private static void DeleteStoredSession()
    {
        try
        {
            File.Delete(ApplicationConstants.TokenFile);
            TokenEncryptionUtility.RemoveTokenKey();
        }
        catch (Exception e)
        {
            Log($"Failed to delete the stored session: {e.GetFullMessage()}");
        }
    }

    private static Task Step(string name, Action step) => Step(name, () => { step(); return Task.CompletedTask; });

    /// <summary>
    /// Runs one step of signing in or out; a failing step is logged and the others still run.
    /// </summary>
    private static async Task Step(string name, Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (Exception e)
        {
            Log($"Auth: {name} failed: {e.GetFullMessage()}");
        }
    }

    private static void Log(string message) => ServiceLocator.Provider?.GetService<ILogger>()?.LogErrorAsync(message);
}
