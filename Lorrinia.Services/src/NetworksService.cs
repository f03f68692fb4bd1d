/*
 * Keeps two UI-bound lists of networks (Networks and QuickAccessNetworks) and a selected network
 * in step with the server, a JSON config file and socket events. InitNetworksAsync builds both
 * lists from the server's response, dropping networks with no active gateway, then restores
 * quick-access order and the last selection from the file and writes the file back.
 * RefreshNetworkAsync and RefreshAllNetworksAsync reload from the server and update existing
 * models in place, and the whole-list reload also prunes networks that have no active gateway
 * left. Socket handlers for removed networks, removed gateways, firewall changes and VPN config
 * changes change the lists on the dispatcher thread. After a list rebuild or prune the ping prober
 * is retrained and NetworksUpdated is raised, and SyncWithFileAsync saves the quick-access IDs and
 * the selected ID.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Entities.Models.Sockets;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.Services;

/// <summary>
/// The code keeps each network ID in only one of the two lists: a network is added to Networks only
/// when no model with its ID is found in either list, and moving it to quick access removes it from
/// Networks.
/// </summary>
public class NetworksService : INetworksService, INotifyPropertyChanged, IReleasable
{
    /// <summary>
    /// Backing field for SelectedNetwork. The prune and fallback code reads it directly, but it
    /// assigns through the property so that PropertyChanged is raised.
    /// </summary>
    private NetworkModel? _selectedNetwork;
    private readonly IAuthService _authService;
    private readonly ISocketService _socketService;
    private readonly INetworkMonitoringService _networkMonitoringService;
    private readonly ILogger _logger;
    /// <summary>
    /// Set only by InitNetworksAsync. While it is false, a report that internet connectivity has
    /// returned runs InitNetworksAsync again. It is volatile so that a write made after an await is
    /// seen by the thread that raises the connectivity event.
    /// </summary>
    private volatile bool _lastSynchronizationSuccessful;
    /// <summary>
    /// Token source whose token is handed to the network being connected. Each
    /// ConnectDisconnectNetwork call cancels the previous source before it creates a new one.
    /// </summary>
    private CancellationTokenSource? _cts;

    public event EventHandler<NetworkModel?>? SelectedNetworkChanged;
    /// <summary>
    /// Raised in place of SelectedNetworkChanged when the user picks the network that is already
    /// selected while the VPN state is active.
    /// </summary>
    public event EventHandler? NetworkDisconnectRequired;

    /// <summary>
    /// Fires after a network-list refresh completes (full reload or scoped pruning),
    /// regardless of whether anything actually changed.
    /// </summary>
    public event EventHandler? NetworksUpdated;

    private void RaiseNetworksUpdated() => NetworksUpdated?.Invoke(this, EventArgs.Empty);
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// In-flight <see cref="RefreshNetworkCoreAsync"/> runs per network, so concurrent
    /// refresh requests for the same network share one run.
    /// </summary>
    private readonly Dictionary<Guid, Task> _refreshTasks = new();
    /// <summary>
    /// Guards _refreshTasks. The continuation that removes a finished entry takes it as well,
    /// because that continuation runs on a thread-pool thread.
    /// </summary>
    private readonly object _refreshTasksLock = new();

    /// <summary>
    /// Single-flight gate for <see cref="RefreshAllNetworksCoreAsync"/>.
    /// </summary>
    private readonly object _refreshAllLock = new();
    /// <summary>
    /// Most recently started whole-list reload. It is read and replaced only under _refreshAllLock.
    /// </summary>
    private Task? _refreshAllTask;
    /// <summary>
    /// Cancelled by the next InitNetworksAsync call and by Release. A stale run sees the
    /// cancellation after its server call and stops before it touches the lists.
    /// </summary>
    private CancellationTokenSource? _initNetworksCts;
    /// <summary>
    /// Bound to the UI, so the code in this class changes it on the dispatcher thread.
    /// </summary>
    public ObservableCollection<NetworkModel> Networks { get; private set; }
    /// <summary>
    /// Its order is what SyncWithFileAsync stores as the quick-access list.
    /// UpdateLastNetworksCallback trims it to two entries, while a reload from the file can add
    /// more.
    /// </summary>
    public ObservableCollection<NetworkModel> QuickAccessNetworks { get; private set; }

    public NetworkModel? SelectedNetwork
    {
        get => _selectedNetwork;
        set
        {
            // Assigning the value already held raises no PropertyChanged.
            if (_selectedNetwork == value)
                return;

            _selectedNetwork = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedNetwork)));
        }
    }

    /// <summary>
    /// Looked up through ServiceLocator on every read, so ConnectDisconnectNetwork sees the VPN
    /// state as it is at the moment of the call.
    /// </summary>
    private ConnectionState _currentVpnState => ServiceLocator.GetVpnService().State;

    public NetworksService(IAuthService authService,
                            ISocketService socketService,
                            INetworkMonitoringService networkMonitoringService,
                            ILogger logger)
    {
        _authService = authService;
        _socketService = socketService;
        _networkMonitoringService = networkMonitoringService;
        _logger = logger;

        // The two lambda subscriptions below only unwrap the event argument and pass it to the
        // typed handlers.
        _socketService.FirewallEvent += OnFirewallEvent;
        _socketService.RemoveNetworkEvent += (s, eventType) => OnRemovedNetworkSocketEvent(eventType);
        _socketService.VpnConfigChangedEvent += (s, eventType) => OnVpnConfigChanged(eventType);
        _networkMonitoringService.InternetConnectionStateChanged += OnInternetConnectionStateChanged;
        // Starts false, so the first connectivity-up event after sign-in runs InitNetworksAsync.
        _lastSynchronizationSuccessful = false;
        Networks = new ObservableCollection<NetworkModel>();
        QuickAccessNetworks = new ObservableCollection<NetworkModel>();

        // Wire the gateway cache to the app logger, then hand its prober the same
        // network set the tiles render.
        PingProbeManager.Logger = logger;
        // A delegate is passed rather than a list, so each call of it reads both lists as they are
        // at that moment.
        PingProbeManager.Bootstrap(() => Networks.Concat(QuickAccessNetworks));
    }

    public async Task InitNetworksAsync()
    {
        // A previous initialisation still waiting on the server is cancelled before this one
        // starts.
        _initNetworksCts?.SafeCancel();
        _initNetworksCts = new CancellationTokenSource();
        var token = _initNetworksCts.Token;

        // With no sign-in context nothing is loaded, and the synchronisation flag keeps its old
        // value.
        SignInContext? context = await _authService.GetSignInContextAsync();

        if (context == null)
        {
            return;
        }

        var response = await NetworkRepository.GetNetworks(context);

        // Checked after the server call: if a newer InitNetworksAsync or Release cancelled this
        // run, it leaves the lists untouched.
        if (token.IsCancellationRequested)
        {
            return;
        }

        // A null response counts as a failed fetch. The flag stays false, so the next
        // connectivity-up event retries.
        if (response == null)
        {
            _lastSynchronizationSuccessful = false;
            return;
        }

        _lastSynchronizationSuccessful = true;

        var networksFile = ApplicationConstants.NetworksConfigFile;
        NetworksConfiguration? networksConfig = null;
        // A missing, unreadable or malformed file leaves networksConfig null. Quick access is then
        // not restored from the file, and selection falls back to the first network.
        try
        {
            if (File.Exists(networksFile))
            {
                var existingJson = await File.ReadAllTextAsync(networksFile);
                networksConfig = JsonSerializer.Deserialize<NetworksConfiguration>(existingJson);
            }
        }
        catch
        {
            // Ignore file read errors; we'll just overwrite it with fresh data later.
        }

        // Every change to the bound lists happens inside this dispatcher call. The outer await
        // waits for the whole lambda, including its awaited selection and file-sync steps.
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // Networks whose gateways are all inactive render no tile. Restricting
            // QuickAccessNetworks to the filtered set evicts a quick-access entry whose
            // gateways all became inactive since the last run.
            var activeResponse = response
                .Where(n => n.Gateways.Any(g => g.IsActive()))
                .ToList();
            var activeNetworkIds = activeResponse
                .Select(n => n.Network.Id)
                .ToHashSet();

            // Refresh the quick-access models from the server's data.
            for (int i = QuickAccessNetworks.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so that RemoveAt does not shift indices it has not
                // visited yet.
                if (!activeNetworkIds.Contains(QuickAccessNetworks[i].Id))
                {
                    QuickAccessNetworks.RemoveAt(i);
                    continue;
                }

                var newNetworkObj = activeResponse.FirstOrDefault(n => n.Network.Id == QuickAccessNetworks[i].Id);

                if (newNetworkObj != null)
                {
                    // A fresh model replaces the old one, so only active gateways are kept. For
                    // example, a network with gateways g1 (active) and g2 (inactive) ends up with
                    // only g1.
                    var refreshedModel = new NetworkModel(newNetworkObj.Network);
                    foreach (var gateway in newNetworkObj.Gateways.Where(g => g.IsActive()))
                    {
                        refreshedModel.Gateways.Add(gateway);
                    }

                    // Assigning by index keeps the entry's position in quick access while swapping
                    // in the new model.
                    QuickAccessNetworks[i] = refreshedModel;
                }
            }

            // Networks is rebuilt from scratch, so models from the previous load are dropped from
            // it.
            Networks.Clear();
            foreach (var networkObj in activeResponse)
            {
                // A cancellation here returns with Networks only partly filled and skips
                // selection, file sync, probing and the NetworksUpdated event.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Networks already in quick access are skipped so that no ID appears in both
                // lists.
                if (QuickAccessNetworks.Any(q => q.Id == networkObj.Network.Id))
                {
                    continue;
                }

                var newNetworkObj = new NetworkModel(networkObj.Network);
                foreach (var gateway in networkObj.Gateways.Where(g => g.IsActive()))
                {
                    newNetworkObj.Gateways.Add(gateway);
                }

                Networks.Add(newNetworkObj);
            }

            // IDs from the file are compared with Id.ToString(), which gives lowercase hyphenated
            // text. Only IDs found in Networks move, so IDs already in quick access, or of
            // networks no longer returned, are ignored. For example, if the file holds [A, B] and
            // A is already in quick access, only B is appended.
            if (networksConfig?.QuickAccessNetworks != null)
            {
                foreach (var networkId in networksConfig.QuickAccessNetworks)
                {
                    var network = Networks.FirstOrDefault(n => n.Id.ToString().Equals(networkId));
                    if (network != null)
                    {
                        QuickAccessNetworks.Add(network);
                        Networks.Remove(network);
                    }
                }
            }

            // Selection runs after both lists are final. The file sync then writes back only the
            // IDs still present, which drops stale ones from the file.
            await InitializeCurrentNetwork(token, context, networksConfig);
            await SyncWithFileAsync();
        }).Result;

        // Re-train the prober on the freshly built lists.
        PingProbeManager.ProbeAllGatewaysAsync(Networks.Concat(QuickAccessNetworks));
        // The probe run just before this is started but not awaited, so NetworksUpdated fires
        // without waiting for probe results.
        RaiseNetworksUpdated();
    }

    public Task RefreshNetworkAsync(Guid networkId)
    {
        // VpnConfigChangedEvent handlers may fire concurrently; calls for a network that
        // is already refreshing coalesce onto the in-flight refresh.
        lock (_refreshTasksLock)
        {
            // A completed entry still in the map is not reused. A new run replaces it.
            if (_refreshTasks.TryGetValue(networkId, out var existing) && !existing.IsCompleted)
            {
                return existing;
            }

            // The core task is started inside the lock. Its own code takes no lock, so starting it
            // here cannot deadlock.
            var task = RefreshNetworkCoreAsync(networkId);

            _refreshTasks[networkId] = task;
            // The entry is removed only if it is still this task. For example, if run T1 finishes
            // after a newer T2 has been stored for the same ID, T1's continuation leaves T2 in
            // place.
            task.ContinueWith(_ =>
            {
                lock (_refreshTasksLock)
                {
                    if (_refreshTasks.TryGetValue(networkId, out var current) && current == task)
                    {
                        _refreshTasks.Remove(networkId);
                    }
                }
            }, TaskScheduler.Default);

            return task;
        }
    }

    /// <summary>
    /// Fetches the whole list but applies only the DTO for networkId, updating the model in place.
    /// Unlike the whole-list reload, it does not filter out inactive gateways, add a network or
    /// remove one. A network that is in neither list is ignored.
    /// </summary>
    private async Task RefreshNetworkCoreAsync(Guid networkId)
    {
        try
        {
            var context = await _authService.GetSignInContextAsync();
            // A missing context, a failed fetch or a network the server no longer returns each end
            // the refresh silently.
            if (context == null) return;

            var response = await NetworkRepository.GetNetworks(context);
            if (response == null) return;

            var newNetworkObj = response.FirstOrDefault(n => n.Network.Id == networkId);
            if (newNetworkObj == null) return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Quick access is searched first, and the matched model is then updated on the
                // dispatcher thread.
                var memoryNetwork = QuickAccessNetworks.FirstOrDefault(n => n.Id == networkId)
                    ?? Networks.FirstOrDefault(n => n.Id == networkId);

                if (memoryNetwork != null)
                {
                    memoryNetwork.UpdateFromDto(newNetworkObj);
                }
            });
        }
        catch (Exception)
        {
            // Avoid crashing on socket update thread
        }
    }

    /// <summary>
    /// Reloads the full network list. Single-flight: concurrent callers share the run
    /// already in progress, unless <paramref name="force"/> is set, which starts a new run.
    /// </summary>
    public Task RefreshAllNetworksAsync(bool force = false)
    {
        lock (_refreshAllLock)
        {
            // With force set, a new run replaces _refreshAllTask even while one is in flight. Both
            // runs carry on and apply their results in the order they finish.
            if (!force && _refreshAllTask is { IsCompleted: false } inFlight)
            {
                return inFlight;
            }

            _refreshAllTask = RefreshAllNetworksCoreAsync();
            return _refreshAllTask;
        }
    }

    /// <summary>
    /// Updates existing models in place, adds networks that are new, prunes networks whose gateways
    /// are all inactive, fixes the selection, then saves, re-probes and raises NetworksUpdated.
    /// </summary>
    private async Task RefreshAllNetworksCoreAsync()
    {
        try
        {
            // A missing context or a failed fetch ends the run without any change or event.
            var context = await _authService.GetSignInContextAsync();
            if (context == null) return;

            var response = await NetworkRepository.GetNetworks(context);
            if (response == null) return;

            // The API returns every network the account holds, including networks an
            // admin deactivated. Only networks with at least one active gateway are shown.
            var activeResponse = response
                .Where(n => n.Gateways.Any(g => g.IsActive()))
                .ToList();

            // A network whose gateways are ALL inactive is missing from the filtered
            // response even though the network itself still exists — take those IDs
            // from the unfiltered response so "deactivated" can be told apart from "not returned".
            var inactiveIds = response
                .Where(n => n.Network?.Id != null && !n.Gateways.Any(g => g.IsActive()))
                .Select(n => n.Network.Id)
                .ToHashSet();

            // Both values are filled inside the dispatcher lambda and read after it completes.
            var prunedGatewayIds = new List<string>();
            var needsFileSync = false;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Updating an existing model in place keeps its reference, so bindings and a
                // selection pointing at it stay valid. New networks are added to Networks only,
                // never to quick access.
                foreach (var newNetworkObj in activeResponse)
                {
                    var networkId = newNetworkObj.Network.Id;

                    var memoryNetwork = QuickAccessNetworks.FirstOrDefault(n => n.Id == networkId)
                        ?? Networks.FirstOrDefault(n => n.Id == networkId);

                    if (memoryNetwork != null)
                    {
                        memoryNetwork.UpdateFromDto(newNetworkObj);
                    }
                    else
                    {
                        var refreshedModel = new NetworkModel(newNetworkObj.Network);
                        foreach (var gateway in newNetworkObj.Gateways.Where(g => g.IsActive()))
                        {
                            refreshedModel.Gateways.Add(gateway);
                        }
                        Networks.Add(refreshedModel);
                    }
                }

                // Prune networks whose gateways were all deactivated upstream. Gateways
                // are cleared first so a stale reference to a removed model holds none.
                var selectedNetworkPruned = false;
                // For example, if the server now lists network N with every gateway inactive, N's
                // gateway IDs are collected, its Gateways list is emptied, and it is removed from
                // whichever list holds it.
                for (var i = Networks.Count - 1; i >= 0; i--)
                {
                    if (!inactiveIds.Contains(Networks[i].Id)) continue;

                    // The IDs are collected before Clear because Clear would leave nothing to
                    // read.
                    prunedGatewayIds.AddRange(Networks[i].Gateways.Where(g => g?.Id != null).Select(g => g.Id));
                    Networks[i].Gateways.Clear();
                    if (_selectedNetwork != null && Networks[i].Id == _selectedNetwork.Id)
                        selectedNetworkPruned = true;
                    Networks.RemoveAt(i);
                    needsFileSync = true;
                }

                for (var i = QuickAccessNetworks.Count - 1; i >= 0; i--)
                {
                    if (!inactiveIds.Contains(QuickAccessNetworks[i].Id)) continue;

                    prunedGatewayIds.AddRange(QuickAccessNetworks[i].Gateways.Where(g => g?.Id != null).Select(g => g.Id));
                    QuickAccessNetworks[i].Gateways.Clear();
                    if (_selectedNetwork != null && QuickAccessNetworks[i].Id == _selectedNetwork.Id)
                        selectedNetworkPruned = true;
                    QuickAccessNetworks.RemoveAt(i);
                    needsFileSync = true;
                }

                // Keep the currently-selected network — if it was pruned, fall
                // back to the first surviving network (quick-access prioritised).
                if (selectedNetworkPruned)
                {
                    // The fallback is the first network with an active gateway, searched in quick
                    // access before Networks. If none exists, the old selection is kept.
                    var fallback = QuickAccessNetworks.FirstOrDefault(n => n.Gateways.Any(g => g.IsActive()))
                                   ?? Networks.FirstOrDefault(n => n.Gateways.Any(g => g.IsActive()));
                    if (fallback != null) SelectedNetwork = fallback;
                }

                // Also recover when nothing is selected or the selected model has no gateways.
                if (_selectedNetwork == null)
                {
                    // Also covers a refresh that runs before anything has been selected.
                    var fallback = QuickAccessNetworks.FirstOrDefault(n => n.Gateways.Any(g => g.IsActive()))
                                   ?? Networks.FirstOrDefault(n => n.Gateways.Any(g => g.IsActive()));
                    if (fallback != null) SelectedNetwork = fallback;
                }
                else if (_selectedNetwork.Gateways.Count == 0)
                {
                    // The selected model has no gateways. If a list holds a different model with
                    // the same ID and an active gateway, that model becomes the selection.
                    // Otherwise the selection stays as it is.
                    var replacement = QuickAccessNetworks.FirstOrDefault(n => n.Id == _selectedNetwork.Id
                                                                           && n.Gateways.Any(g => g.IsActive()))
                                      ?? Networks.FirstOrDefault(n => n.Id == _selectedNetwork.Id
                                                                       && n.Gateways.Any(g => g.IsActive()));
                    if (replacement != null && replacement != _selectedNetwork)
                        SelectedNetwork = replacement;
                }
            });

            if (prunedGatewayIds.Count > 0)
            {
                // inactiveIds.Count counts every network in the response whose gateways are all
                // inactive, including networks that were never in memory. The message can
                // therefore report more networks than were removed.
                _logger.LogInfoAsync(
                    $"RefreshAllNetworks: pruned {inactiveIds.Count} network(s) whose gateways are all inactive " +
                    $"(deactivated in the admin console); purging {prunedGatewayIds.Count} gateway cache entr(ies)");
                PingProbeManager.PurgeCache(prunedGatewayIds);
            }

            // The file is rewritten only when something was pruned, because in-place updates
            // change no ID that the file stores.
            if (needsFileSync)
            {
                await SyncWithFileAsync();
            }

            // Train the whole set — the reload (and any pruning) may have added
            // gateways the prober is not watching yet.
            PingProbeManager.ProbeAllGatewaysAsync(Networks.Concat(QuickAccessNetworks));
            RaiseNetworksUpdated();
        }
        catch (Exception)
        {
            // Swallow so a transient failure can't crash the socket-event dispatcher.
        }
    }

    /// <summary>
    /// Returns the prober's task, so callers can await the probe of the networks known at the time
    /// of the call.
    /// </summary>
    public Task WarmGatewayCacheAsync()
    {
        // Probe every gateway of the networks known right now.
        return PingProbeManager.ProbeAllGatewaysAsync(Networks.Concat(QuickAccessNetworks));
    }

    /// <summary>
    /// Does not set SelectedNetwork itself. Subscribers to SelectedNetworkChanged receive the
    /// chosen network together with a fresh cancellation token.
    /// </summary>
    public void ConnectDisconnectNetwork(NetworkModel? network = null)
    {
        if (network == null) return;

        // Picking the network that is already selected while the VPN state is active means
        // disconnect. A null selection never matches.
        if (_currentVpnState.IsActive() && network.Id == _selectedNetwork?.Id)
        {
            NetworkDisconnectRequired?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Cancelling the previous source signals the token of any connect attempt still pending
        // for an earlier pick.
        _cts?.SafeCancel();
        _cts = new CancellationTokenSource();
        network.CancellationToken = _cts.Token;

        SelectedNetworkChanged?.Invoke(this, network);
    }

    /// <summary>
    /// Moves the network to the front of quick access and keeps at most one overflow step. For
    /// example, quick access [A, B] plus C from Networks becomes [C, A, B]. B then moves to
    /// Networks, C is removed from Networks, and Networks is re-sorted by name.
    /// </summary>
    public void UpdateLastNetworksCallback(NetworkModel network)
    {
        if (network == null) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            QuickAccessNetworks.Remove(network);
            QuickAccessNetworks.Insert(0, network);
            // Only index 2 is moved on each call. A list restored from the file with four entries
            // keeps three after one call.
            if (QuickAccessNetworks.Count > 2)
            {
                var last = QuickAccessNetworks[2];
                QuickAccessNetworks.RemoveAt(2);
                Networks.Add(last);
            }

            Networks.Remove(network);
            // The sorted copy is refilled into the same instance through Clear and Add, so the
            // collection the UI is bound to is kept.
            var sortedCollection = new ObservableCollection<NetworkModel>(Networks.OrderBy(n => n.Name));
            Networks.Clear();
            foreach (var item in sortedCollection)
            {
                Networks.Add(item);
            }
        });

        // The network is passed explicitly so that LastSelectedNetwork records it even while
        // _selectedNetwork still points elsewhere. The write is not awaited.
        SyncWithFileAsync(network);
    }

    public void Release()
    {
        _initNetworksCts?.SafeCancel();
        // The field is set directly, so no PropertyChanged is raised for the cleared selection.
        _selectedNetwork = null;
        Application.Current.Dispatcher.Invoke(() =>
        {
            QuickAccessNetworks.Clear();
            Networks.Clear();
        });
    }


    /// <summary>
    /// Event data of any other type is ignored.
    /// </summary>
    private void OnVpnConfigChanged(VpnConfigEventData eventType)
    {
        switch (eventType)
        {
            case SplitTunnelingEventData splitTunnelingEventData:
                HandleVpnConfigChanged(splitTunnelingEventData.NetworkId, network => network.SplitTunnelling = splitTunnelingEventData.IsEnabled);
                break;

            case PrivateDnsEventData privateDnsEventData:
                HandleVpnConfigChanged(privateDnsEventData.NetworkId, network =>
                    network.ApplyPrivateDnsChange(privateDnsEventData.RegionId, privateDnsEventData.IsEnabled));
                break;
        }
    }

    /// <summary>
    /// Finds the network on the dispatcher, applies the change there, re-inserts it so that bound
    /// item views refresh, then asks for a coalesced whole-list reload.
    /// </summary>
    private void HandleVpnConfigChanged(string? networkId, Action<NetworkModel> updateAction)
    {
        if (networkId == null) return;

        // new Guid throws a FormatException on text that is not a valid GUID, and the exception
        // goes back to the code that raised the socket event.
        var id = new Guid(networkId);
        // The lists are bound to the UI, so they are read and the model is changed on the
        // dispatcher thread, not on the socket thread that raised the event.
        var network = Application.Current.Dispatcher.Invoke(() => QuickAccessNetworks.FirstOrDefault(n => n.Id == id)
                    ?? Networks.FirstOrDefault(n => n.Id == id));

        if (network == null) return;

        Application.Current.Dispatcher.Invoke(() => updateAction(network));
        // Remove-and-reinsert at the same index raises collection notifications. The list that
        // does not hold the model finds index -1 and returns, and the reload that follows is not
        // awaited.
        UpdateNetworkInList(QuickAccessNetworks, network);
        UpdateNetworkInList(Networks, network);

        // Refetch upstream so values re-evaluated on the server are applied too.
        _ = RefreshAllNetworksAsync();
    }

    /// <summary>
    /// Networks is searched before quick access here, and the GUID is parsed again for each
    /// comparison. The flag is set on the thread that raised the event, outside the dispatcher.
    /// </summary>
    private void OnFirewallEvent(object? sender, SocketFirewallEventArgs e)
    {
        // The lists are read on the dispatcher thread, which changes them.
        var network = Application.Current.Dispatcher.Invoke(() => Networks.FirstOrDefault(n => n.Id == new Guid(e.NetworkId))
                      ?? QuickAccessNetworks.FirstOrDefault(n => n.Id == new Guid(e.NetworkId)));

        if (network != null)
        {
            network.IsFirewallEnabled = e.IsFirewallEnabled;
        }
    }

    private void OnRemovedNetworkSocketEvent(SocketNetworkEvent eventType)
    {
        switch (eventType)
        {
            case RemoveNetworkAccessEvent removeNetworkAccessEvent:
                OnRemovedNetworks(removeNetworkAccessEvent.RemovedNetworksIds);
                break;
            case RemoveGatewayAccessEvent removeGatewayAccessEvent:
                // The returned task is discarded, so this handler returns before the gateway
                // removal finishes.
                OnRemovedGatewaysAsync(removeGatewayAccessEvent);
                break;
        }
    }

    /// <summary>
    /// IDs are matched against Id.ToString(), which gives lowercase hyphenated text. An uppercase
    /// or brace-wrapped ID in the event therefore matches nothing.
    /// </summary>
    private void OnRemovedNetworks(List<string> removedNetworksIds)
    {
        Application.Current.Dispatcher.Invoke(async () =>
        {
            // Collect the gateway IDs of the removed networks so their cache
            // entries can be purged afterwards.
            var removedGatewayIds = new List<string>();

            foreach (var removedNetworkId in removedNetworksIds)
            {
                foreach (var network in QuickAccessNetworks.Where(network => network.Id.ToString() == removedNetworkId).ToList())
                {
                    // Gateway IDs are taken before the network is removed, so their cache entries
                    // can be purged below.
                    removedGatewayIds.AddRange(network.Gateways.Select(g => g.Id));
                    QuickAccessNetworks.Remove(network);
                }
                foreach (var network in Networks.Where(network => network.Id.ToString() == removedNetworkId).ToList())
                {
                    removedGatewayIds.AddRange(network.Gateways.Select(g => g.Id));
                    Networks.Remove(network);
                }
            }

            PingProbeManager.PurgeCache(removedGatewayIds);

            // If the selected network was removed, the first network with an active gateway
            // becomes the selection. Unlike the other fallbacks, this assigns null when no such
            // network remains.
            if (removedNetworksIds.Contains(_selectedNetwork?.Id.ToString()))
            {
                SelectedNetwork = QuickAccessNetworks.FirstOrDefault(n => n.Gateways.Any(g => g.IsActive()))
                                  ?? Networks.FirstOrDefault(n => n.Gateways.Any(g => g.IsActive()));
            }

            RaiseNetworksUpdated();
        });
    }

    /// <summary>
    /// Ignored while signed out. Connectivity that returns after a failed or never-run
    /// initialisation triggers InitNetworksAsync, whose task is not awaited.
    /// </summary>
    private void OnInternetConnectionStateChanged(object? sender, bool e)
    {
        if (_authService.State == AuthState.None)
            return;

        if (e && !_lastSynchronizationSuccessful)
            _ = InitNetworksAsync();
    }

    /// <summary>
    /// Unlike most lookups in this class, Networks is searched before quick access when matching
    /// the saved ID.
    /// </summary>
    private async Task InitializeCurrentNetwork(CancellationToken token, SignInContext context, NetworksConfiguration? networksConfig)
    {
        if (networksConfig?.LastSelectedNetwork != null)
        {
            var lastNetwork = Networks.FirstOrDefault(n => n.Id.ToString().Equals(networksConfig.LastSelectedNetwork))
                              ?? QuickAccessNetworks.FirstOrDefault(n => n.Id.ToString().Equals(networksConfig.LastSelectedNetwork));

            if (lastNetwork != null)
            {
                SelectedNetwork = lastNetwork;
            }
        }

        // Runs when the file names no network that was found and nothing was selected before. The
        // first quick-access network is chosen, otherwise the first network, and the selection
        // stays null if both lists are empty.
        if (SelectedNetwork == null)
        {
            SelectedNetwork = QuickAccessNetworks.FirstOrDefault() ?? Networks.FirstOrDefault();
        }
    }

    /// <summary>
    /// Removes the gateways and drops networks left with none, moves the selection if needed, saves
    /// the file, then purges and re-probes before raising NetworksUpdated.
    /// </summary>
    private async Task OnRemovedGatewaysAsync(RemoveGatewayAccessEvent removeGatewayAccessEvent)
    {
        var needsFileSync = false;
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            foreach (var removedGatewayId in removeGatewayAccessEvent.RemovedGatewayIds)
            {
                // Mark the gateway dead in the ping cache before removing it.
                PingProbeManager.MarkAsDied(removedGatewayId);

                // The ID is parsed as a GUID, so a differently formatted string for the same
                // gateway still matches. Malformed text throws.
                RemoveGatewayFromCollection(new Guid(removedGatewayId), Networks);
                RemoveGatewayFromCollection(new Guid(removedGatewayId), QuickAccessNetworks);
            }

            // A gateway deleted upstream can leave a network with zero gateways. Such a
            // network has no tile, no ping target and no way to connect, so remove it.
            var selectedClearedGateways = false;
            // Any network left with zero gateways is removed, including one that had none before
            // this event.
            for (var i = Networks.Count - 1; i >= 0; i--)
            {
                if (Networks[i].Gateways.Count != 0) continue;
                if (_selectedNetwork != null && Networks[i].Id == _selectedNetwork.Id)
                    selectedClearedGateways = true;
                Networks.RemoveAt(i);
                needsFileSync = true;
            }
            for (var i = QuickAccessNetworks.Count - 1; i >= 0; i--)
            {
                if (QuickAccessNetworks[i].Gateways.Count != 0) continue;
                if (_selectedNetwork != null && QuickAccessNetworks[i].Id == _selectedNetwork.Id)
                    selectedClearedGateways = true;
                QuickAccessNetworks.RemoveAt(i);
                needsFileSync = true;
            }

            // Keep the currently-selected network — if its last gateway was just
            // removed, jump to the next surviving network instead of pinning a
            // dangling reference to a model with no gateways.
            if (selectedClearedGateways)
            {
                // The fallback is the first network with an active gateway, quick access first. If
                // none remains, the selection keeps pointing at the removed model.
                var fallback = QuickAccessNetworks.FirstOrDefault(n => n.Gateways.Any(g => g.IsActive()))
                               ?? Networks.FirstOrDefault(n => n.Gateways.Any(g => g.IsActive()));
                if (fallback != null) SelectedNetwork = fallback;
            }
        }).Result;

        // Write the file from the pruned state so it never brings back a removed network.
        if (needsFileSync)
        {
            // Awaited after the dispatcher work, so the file is written from the pruned lists.
            await SyncWithFileAsync();
        }

        // Evict the cache entries of the removed gateways, then retrain every remaining tile.
        PingProbeManager.PurgeCache(removeGatewayAccessEvent.RemovedGatewayIds);
        // Purging happens before retraining, so the probe run starts without the removed gateways'
        // cache entries.
        PingProbeManager.ProbeAllGatewaysAsync(Networks.Concat(QuickAccessNetworks));

        RaiseNetworksUpdated();
    }

    /// <summary>
    /// Read-modify-write: every other field of the file is kept, and only the quick-access IDs and
    /// the last selection are replaced. For example, a file with extra settings keeps them while
    /// its quick-access list becomes the current one.
    /// </summary>
    private async Task SyncWithFileAsync(NetworkModel? network = null)
    {
        try
        {
            var networksFile = ApplicationConstants.NetworksConfigFile;
            NetworksConfiguration config;

            // Read existing configuration from file to preserve its other fields
            if (File.Exists(networksFile))
            {
                var existingJson = await File.ReadAllTextAsync(networksFile);
                config = JsonSerializer.Deserialize<NetworksConfiguration>(existingJson) ?? new NetworksConfiguration();
            }
            else
            {
                config = new NetworksConfiguration();
            }

            // Update only the necessary fields
            config.QuickAccessNetworks = QuickAccessNetworks.Select(n => n.Id.ToString()).ToList();
            network ??= _selectedNetwork;
            // With no network passed and nothing selected, LastSelectedNetwork is written as null.
            config.LastSelectedNetwork = network?.Id.ToString();

            var json = JsonSerializer.Serialize(config);
            // Read, parse and write errors are all caught, so a failed save leaves the lists
            // unchanged and raises nothing.
            await FileUtility.SafeWriteAsync(networksFile, json);
        }
        catch (Exception)
        {
            // Swallow exception
        }
    }

    /// <summary>
    /// Removing and reinserting at the same index makes the bound list re-render that item. A model
    /// that is not in the list is ignored.
    /// </summary>
    private static void UpdateNetworkInList(ObservableCollection<NetworkModel> networkList, NetworkModel network)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var index = networkList.IndexOf(network);

            if (index < 0)
                return;

            networkList.RemoveAt(index);
            networkList.Insert(index, network);
        });
    }

    /// <summary>
    /// Removes the gateway from the first network in the collection that holds it. IDs are compared
    /// as GUIDs, so "ABC…" and "abc…" match, and a malformed gateway ID throws while the collection
    /// is searched.
    /// </summary>
    internal static void RemoveGatewayFromCollection(Guid removedGatewayId, ObservableCollection<NetworkModel> networkCollection)
    {
        var network = networkCollection.FirstOrDefault(n => n.Gateways.Any(g => new Guid(g.Id).Equals(removedGatewayId)));
        if (network != null)
        {
            var gateway = network.Gateways.FirstOrDefault(g => new Guid(g.Id).Equals(removedGatewayId));

            if (gateway != null)
            {
                network.Gateways.Remove(gateway);
            }
        }
    }
}
