/*
 * Tests of service rules in isolation, with NSubstitute fakes or a small hand-written connectivity
 * fake standing in for collaborators. They cover how ConfigurationService merges server and local
 * settings, how AlwaysOnService reacts to connection events, which banner replaces which, and that
 * VpnDnsService runs one evaluation at a time. They also cover how a posture check ends, how
 * NotificationService queues and drops notices, and that UpdateService answers repeated pushes.
 * Events on substitutes are raised only after the service under test has subscribed.
 */
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Auth;
using Lorrinia.Entities.DTOs.Auth.UserConfig;
using Lorrinia.Entities.DTOs.Dpc;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Services;
using NSubstitute;

namespace Lorrinia.Tests.Services;

public class ConfigurationServiceTests
{
    /// <summary>
    /// Builds one server-side feature from its three flags: whether it is in the plan, whether the
    /// user may change it, and the server's value.
    /// </summary>
    private static UserConfigurableFeature Feature(bool inPlan, bool userMayChange, bool value) =>
        new() { HasInPlan = inPlan, CanUserChange = userMayChange, Value = value };

    [Fact]
    public void ServerValueWinsWhereLocked_FeatureOutsideThePlanIsOff_UserValueElsewhere()
    {
        var config = new ConfigurationService();
        // The server config loads first and the local settings second; the asserts show which side
        // wins for each feature.
        config.LoadSettings(new UserConfigResponse
        {
            AlwaysOnVPN = Feature(true, true, false),
            ConnectOnLaunch = Feature(true, false, true),
            ConnectDisconnectNotification = Feature(false, true, true),
            ProtocolTypes = [new NameValueType { Name = "OPENVPN" }, new NameValueType { Name = "WIREGUARD" }]
        });
        // AlwaysOnVPN is in the plan and user-changeable, so the local true beats the server's
        // false. ConnectOnLaunch is locked, so the server's true beats the local false.
        // Notifications are outside the plan, so they end off even though both sides say true.
        // With "Default" stored, the protocol ends as OpenVpn, and the server lists OPENVPN first.
        config.LoadSettings(alwaysOnVpn: true, automaticWiFiSecurity: false, trustedWiFiNetworks: false, connectOnLaunch: false,
            notifications: true, automaticUpdates: false, crashReport: false, useVpnDns: false, vpnProtocol: "Default");

        Assert.True(config.AlwaysOnVpn);
        Assert.True(config.ConnectOnLaunch);
        Assert.False(config.Notifications);
        Assert.Equal(VpnProtocol.OpenVpn, config.VpnProtocol);
    }

    [Fact]
    public void ProtocolParsesStoredNamesIgnoringCase_AndTheAdminLockWins()
    {
        var config = new ConfigurationService();
        var changes = new List<VpnProtocol>();
        // Every protocol change is recorded so the order of the changes can be checked at the end.
        config.ProtocolChanged += (_, protocol) => changes.Add(protocol);

        // The last positional argument is the stored protocol; "OpenVPN" in mixed case must parse
        // to OpenVpn and raise the first change.
        config.LoadSettings(false, false, false, false, false, false, false, false, "OpenVPN");
        // A locked default protocol with only WIREGUARD listed overrides the stored choice, raises
        // the second change and sets IsProtocolLockedByAdmin.
        config.LoadSettings(new UserConfigResponse
        {
            WindowsConfig = new PlatformConfiguration { DefaultProtocol = Feature(true, false, true) },
            ProtocolTypes = [new NameValueType { Name = "WIREGUARD" }]
        });

        Assert.True(config.IsProtocolLockedByAdmin);
        Assert.Equal(VpnProtocol.WireGuard, config.VpnProtocol);
        Assert.Equal([VpnProtocol.OpenVpn, VpnProtocol.WireGuard], changes);
    }

    [Fact]
    public void AlwaysOnChangesAreAnnounced_ForcingDialsOnceNotOverVpnServicesDrops_AndReleaseDropsThePolicy()
    {
        var config = new ConfigurationService();
        var alwaysOn = new List<string>();
        // The handler is subscribed before the load below, so every AlwaysOnVpn announcement is
        // counted, including any the load raises.
        config.AlwaysOnParametersChanged += (_, name) => alwaysOn.Add(name);
        // Always-on is in the plan, locked and on.
        config.LoadSettings(new UserConfigResponse { AlwaysOnVPN = Feature(true, false, true) });
        var vpn = Substitute.For<IVpnService>();
        var networks = Substitute.For<INetworksService>();
        var wireless = Substitute.For<IWirelessNetworksService>();
        var service = new AlwaysOnService(wireless, networks, vpn, config, Substitute.For<IBannerService>(),
            Substitute.For<ISocketService>(), Substitute.For<INetworkMonitoringService>(), Substitute.For<ILogger>());

        // Initialize subscribes to the substitutes' events; before it runs, the raises below would
        // reach no handler.
        service.Initialize();
        vpn.ConnectionStateChanged += Raise.Event<EventHandler<ConnectionState>>(vpn, ConnectionState.Disconnected);
        // Disconnected, then a networks update, then a Wi-Fi change while the VPN reports
        // reconnecting: after this sequence the service must have forced a connection.
        networks.NetworksUpdated += Raise.Event();
        vpn.IsReconnecting.Returns(true);
        wireless.ConnectedNetworkChanged += Raise.Event();
        Assert.True(service.ConnectedForcibly);
        // Received(1) requires exactly one AlwaysOnActionRequired(true) call across all three
        // events.
        vpn.Received(1).AlwaysOnActionRequired(true);

        config.AlwaysOnVpn = false;
        // After always-on is turned off, Release must drop the policy: the setting stays off and
        // the forced-connection flag clears.
        config.Release();

        // Exactly two announcements, both naming AlwaysOnVpn, are expected across the load, the
        // change and the release.
        Assert.Equal([nameof(IConfigurationService.AlwaysOnVpn), nameof(IConfigurationService.AlwaysOnVpn)], alwaysOn);
        Assert.False(config.AlwaysOnVpn);
        Assert.False(service.ConnectedForcibly);
    }
}

public class BannerServiceTests
{
    /// <summary>
    /// When a token is given, cancelling it can close the banner.
    /// </summary>
    private static BannerContext Banner(BannerType type, CancellationToken? token = null) => new() { BannerType = type, CancellationToken = token };

    [Fact]
    public void UpdateReplacesReconnecting_KillSwitchReplacesAny_OthersWait_TokenCloses()
    {
        var banners = new BannerService();
        var reconnecting = Banner(BannerType.Reconnecting);
        var update = Banner(BannerType.Update);
        using var cts = new CancellationTokenSource();
        var killSwitch = Banner(BannerType.KillSwitch, cts.Token);

        banners.OpenBanner(reconnecting);
        // An update banner replaces the reconnecting banner already shown.
        banners.OpenBanner(update);
        Assert.Same(update, banners.CurrentBannerContext);

        // A reconnecting banner that arrives while the update shows does not take its place.
        banners.OpenBanner(reconnecting);
        Assert.Same(update, banners.CurrentBannerContext);

        // The kill-switch banner replaces whatever banner is current.
        banners.OpenBanner(killSwitch);
        Assert.Same(killSwitch, banners.CurrentBannerContext);

        // Cancelling the kill-switch banner's token closes it at once, leaving no current banner.
        cts.Cancel();
        Assert.Null(banners.CurrentBannerContext);
    }
}

public class VpnDnsServiceTests
{
    [Fact]
    public async Task AnEvaluationWaitsForTheOneStillRunning()
    {
        var vpn = Substitute.For<IVpnService>();
        var logger = Substitute.For<ILogger>();
        var disconnectHandled = new TaskCompletionSource();
        // The Disconnected branch shows it has run through its log line, which is how the test
        // sees it finish.
        logger.When(l => l.LogInfoAsync(Arg.Is<string>(m => m.Contains("BRANCH: Disconnected")))).Do(_ => disconnectHandled.TrySetResult());
        var connectReading = new TaskCompletionSource();
        using var gate = new ManualResetEventSlim();
        // CurrentNetwork blocks on the gate, so the Connected evaluation is held inside its read
        // of the current network until gate.Set.
        vpn.CurrentNetwork.Returns(_ => { connectReading.TrySetResult(); gate.Wait(); return null; });
        new VpnDnsService(Substitute.For<IConfigurationService>(), vpn, logger).Initialize();

        vpn.ConnectionStateChanged += Raise.Event<EventHandler<ConnectionState>>(vpn, ConnectionState.Connected);
        // Waits until the Connected evaluation is inside that read before raising Disconnected.
        await connectReading.Task.WaitAsync(TimeSpan.FromSeconds(5));
        vpn.ConnectionStateChanged += Raise.Event<EventHandler<ConnectionState>>(vpn, ConnectionState.Disconnected);
        // If the Disconnected evaluation finished within 300 ms while the first was still held,
        // the two overlapped; the test expects it to wait.
        var overlapped = await Task.WhenAny(disconnectHandled.Task, Task.Delay(300)) == disconnectHandled.Task;
        gate.Set();

        Assert.False(overlapped);
        // Once the gate opens, the waiting Disconnected evaluation must still finish.
        await disconnectHandled.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}

/// <summary>
/// Joining the Backend collection keeps this test from running alongside the tests there that use
/// the repositories it swaps.
/// </summary>
[Collection("Backend")]
public class DevicePostureCheckServiceTests
{
    [Fact]
    public async Task APassingProfileWithoutARunSchedule_EndsHealthy()
    {
        // Every builder call returns the same substitute, so whatever chain the repository builds
        // ends at the stubbed SendAsync.
        var client = Substitute.For<IApiClient>();
        client.Get(default!).ReturnsForAnyArgs(client);
        client.Patch(default!).ReturnsForAnyArgs(client);
        client.WithAuthorizationToken(default!).ReturnsForAnyArgs(client);
        client.WithHeader(default!, default!).ReturnsForAnyArgs(client);
        client.WithJsonBody(default!).ReturnsForAnyArgs(client);
        // A profile with one WINDOWS platform and no RunAt schedule, which the check must end as
        // Healthy.
        client.SendAsync<DpcParamsResponse>().ReturnsForAnyArgs(new DpcParamsResponse { Platforms = [new() { Type = "WINDOWS" }], RunAt = null! });
        var factory = Substitute.For<IApiClientFactory>();
        factory.Create().Returns(client);
        DpcRepository.Initialize(factory);
        try
        {
            var dpc = new DevicePostureCheckService(Substitute.For<ILogger>());
            await dpc.RunDpcAsync(new SignInContext(), CancellationToken.None);

            Assert.Equal(DpcStatus.Healthy, dpc.DpcStatus);
        }
        finally
        {
            // Re-initializes the repositories from ServiceLocator so later tests don't get the
            // substitute client.
            ServiceLocator.InitializeRepositories();
        }
    }
}

public class NotificationServiceTests
{
    /// <summary>
    /// Gives a fixed answer to CheckInternetConnectionAsync and offers GoOffline to raise the
    /// offline event by hand; NetworkPathChanged has empty accessors because the tests never raise
    /// it.
    /// </summary>
    private sealed class Connectivity(bool online) : INetworkMonitoringService
    {
        public event EventHandler<bool>? InternetConnectionStateChanged;
        public event EventHandler? NetworkPathChanged { add { } remove { } }
        public IReadOnlyList<string> ProbeHosts => [];
        public void StartMonitoring() { }
        public void StopMonitoring() { }
        public Task<bool> CheckInternetConnectionAsync(bool useCache = false) => Task.FromResult(online);
        public void GoOffline() => InternetConnectionStateChanged?.Invoke(this, false);
    }

    private static NotificationContext Notice(string message) => new() { Message = message, Type = NotificationType.Warning };

    [Fact]
    public void OfflineOnlyTheNetworkDownNoticeShows()
    {
        var connectivity = new Connectivity(online: false);
        var notifications = new NotificationService(connectivity);
        var raised = new List<INotificationContext>();
        notifications.NotificationRaised += (_, n) => raised.Add(n);

        // While offline, the warning sent here must not show; only the network-down notice raised
        // by GoOffline appears.
        notifications.SendNotification(Notice("dropped"));
        connectivity.GoOffline();

        Assert.Equal(NotificationType.NetworkError, Assert.Single(raised).Type);
        // The notice stays until closed; closing it lets the queue's loop end with the test.
        notifications.OnNotificationClosedByUser();
    }

    [Fact]
    public async Task FiveWaitingNoticesAreDroppedWhenASixthArrives()
    {
        var notifications = new NotificationService(new Connectivity(online: true));
        var raised = new List<string?>();
        var second = new TaskCompletionSource();
        // Completes when the second notice shows, which can only happen after the user closes the
        // first.
        notifications.NotificationRaised += (_, n) => { raised.Add(n.Message); if (raised.Count == 2) second.TrySetResult(); };

        // "shown" is displayed at once while b to f wait; when "last" arrives as the sixth waiting
        // notice, those five are dropped, so closing "shown" brings up "last".
        foreach (var message in new[] { "shown", "b", "c", "d", "e", "f", "last" })
            notifications.SendNotification(Notice(message));
        notifications.OnNotificationClosedByUser();
        await second.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(["shown", "last"], raised);
    }

    [Fact]
    public async Task NeitherAReleaseWithNothingShownNorTheWaiterOfANoticeEndedByItsToken_EndsALaterNotice()
    {
        var network = Substitute.For<INetworkMonitoringService>();
        network.CheckInternetConnectionAsync(Arg.Any<bool>()).Returns(true);
        var notifications = new NotificationService(network);
        var raised = new SemaphoreSlim(0);
        notifications.NotificationRaised += (_, _) => raised.Release();

        // Offline with nothing shown: Close releases nothing, and the network-down notice stays.
        network.InternetConnectionStateChanged += Raise.Event<EventHandler<bool>>(network, false);
        notifications.SendNotification(new NotificationContext { Message = "next", Type = NotificationType.Warning });
        notifications.SendNotification(new NotificationContext { Message = "last", Type = NotificationType.Warning });
        // The one raise is the network-down notice; "next" and "last" wait behind it.
        Assert.True(await raised.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(await raised.WaitAsync(1000));

        // Back online the notice ends through its token; the user's close then ends the next one.
        network.InternetConnectionStateChanged += Raise.Event<EventHandler<bool>>(network, true);
        Assert.True(await raised.WaitAsync(TimeSpan.FromSeconds(5)));
        notifications.OnNotificationClosedByUser();
        Assert.True(await raised.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}

[Collection("Backend")]
public class UpdateRunTests
{
    [Fact]
    public async Task APushWhileNothingNewerIsOffered_EndsItsRun_AndTheNextPushAsksTheBackendAgain()
    {
        var socket = Substitute.For<ISocketService>();
        var updates = new UpdateService(Substitute.For<IConfigurationService>(), Substitute.For<INotificationService>(),
            Substitute.For<IBannerService>(), Substitute.For<IAuthService>(), socket, Substitute.For<ILogger>());
        // Incremented with Interlocked and read with Volatile because the event may arrive on
        // other threads.
        var checks = 0;
        updates.UpdateAvailableChanged += (_, _) => Interlocked.Increment(ref checks);

        // The stand-in backend offers 1.0.0.0, older than the running version.
        for (var i = 0; i < 100 && Volatile.Read(ref checks) < 2; i++)
        {
            // Each raise is one push from the socket; the loop pushes every 50 ms, up to 100
            // times, until two runs have announced their result.
            socket.NewVersionEvent += Raise.Event();
            await Task.Delay(50);
        }

        // Nothing newer is offered, so no update is available; yet at least two announcements show
        // that the first run ended and a later push started another.
        Assert.False(updates.IsUpdateAvailable);
        Assert.True(Volatile.Read(ref checks) >= 2);
    }
}
