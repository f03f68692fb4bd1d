using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;

namespace Lorrinia.Infrastructure.Extensions;

/// <summary>
/// Measures gateway latency by probing each gateway, caching the RTT
/// (ms, 1000000 = unreachable), and tracks gateways marked unreachable.
/// All gateways are re-measured by an hourly timer.
/// </summary>
public static class PingProbeManager
{
    /// <summary>
    /// One million ms marks a gateway as unreachable; any cached value at or above it counts as
    /// dead.
    /// </summary>
    public const long FallbackTimeout = ApplicationConstants.UnreachableGatewayRtt;

    private static readonly ConcurrentDictionary<string, long> _latencyCache = new();
    /// <summary>
    /// Used as a concurrent set; the byte value is never read.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _deadGateways = new();

    private static Task? _probeAllTask;
    private static Timer? _reprobeTimer;
    private static Func<IEnumerable<NetworkModel>>? _networksProvider;
    private static readonly object _gate = new();
    private static readonly TimeSpan ReprobeInterval = TimeSpan.FromHours(1);

    public static ILogger Logger { get; set; }
    /// <summary>
    /// Live VPN-state query.
    /// </summary>
    public static Func<bool> VpnConnectedProvider { get; set; }

    /// <summary>
    /// Returns false when no provider is wired.
    /// </summary>
    internal static bool IsVpnConnected => VpnConnectedProvider?.Invoke() == true;

    /// <summary>
    /// Fire-and-forget; the returned task is not awaited, and nothing is logged when Logger is
    /// null.
    /// </summary>
    internal static void Log(string message) => Logger?.LogInfoAsync(message);

    /// <summary>Records a successful ping RTT (ms) for a gateway.</summary>
    public static void RecordRtt(string gatewayId, long rttMs)
    {
        if (string.IsNullOrEmpty(gatewayId)) return;
        _latencyCache[gatewayId] = rttMs;
    }

    /// <summary>Applies the cached latency and unreachable status to the gateways of a network.</summary>
    public static void RestoreCachedRtt(NetworkModel network)
    {
        if (network?.Gateways is null) return;

        foreach (Gateway gateway in network.Gateways)
        {
            if (gateway?.Id is null) continue;
            // The unreachable verdict wins over any cached RTT, so a dead gateway shows the
            // fallback even if an older measurement exists.
            if (_deadGateways.ContainsKey(gateway.Id))
                gateway.UpdateRoundtripTime(FallbackTimeout);
            else if (_latencyCache.TryGetValue(gateway.Id, out long rtt))
                gateway.UpdateRoundtripTime(rtt);
        }
    }

    /// <summary>Marks a gateway unreachable.</summary>
    public static void MarkAsDied(string gatewayId)
    {
        if (string.IsNullOrEmpty(gatewayId)) return;
        _deadGateways[gatewayId] = 0;
        // Overwrites the cached RTT too, so ResurrectGateways can later find and drop this entry
        // by its value.
        _latencyCache[gatewayId] = FallbackTimeout;
        Log($"Gateway {gatewayId} marked unreachable");
    }

    /// <summary>
    /// Clears the "unreachable" status of a gateway, if set. Never clears latency.
    /// </summary>
    public static void MarkAsAliveIfDead(string gatewayId)
    {
        if (string.IsNullOrEmpty(gatewayId)) return;
        // Only a real removal is logged, so repeated calls on a live gateway stay silent.
        if (_deadGateways.TryRemove(gatewayId, out _))
            Log($"Gateway {gatewayId} became reachable — cleared 'unreachable' status");
    }

    /// <summary>Clears every "unreachable" verdict and unreachable latency entry so dead gateways are pinged afresh.</summary>
    public static void ResurrectGateways()
    {
        _deadGateways.Clear();
        // Removing while enumerating is allowed on ConcurrentDictionary; entries added meanwhile
        // may or may not be visited.
        foreach (KeyValuePair<string, long> entry in _latencyCache)
        {
            if (entry.Value >= FallbackTimeout)
                _latencyCache.TryRemove(entry.Key, out _);
        }
    }

    /// <remarks>
    /// Removes the given gateway ids from the latency cache and the unreachable set.
    /// </remarks>
    public static void PurgeCache(IEnumerable<string>? gatewayIds)
    {
        if (gatewayIds is null) return;

        // Null or empty ids and duplicates are dropped so the logged count matches the ids
        // actually purged.
        List<string> stale = gatewayIds
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToList();

        if (stale.Count == 0) return;

        foreach (string id in stale)
        {
            _latencyCache.TryRemove(id, out _);
            _deadGateways.TryRemove(id, out _);
        }

        Log($"Gateway probe: removed {stale.Count} stale gateway(s) from the latency cache");
    }

    /// <summary>
    /// Pings every gateway of the given networks concurrently, updating RTTs.
    /// Single-flight: if a probe is already in flight, the running task is returned.
    /// </summary>
    public static Task ProbeAllGatewaysAsync(IEnumerable<NetworkModel>? networks)
    {
        if (networks is null) return Task.CompletedTask;

        lock (_gate)
        {
            // Single-flight check and assignment share the lock, so two callers cannot both start
            // a probe.
            if (_probeAllTask is { IsCompleted: false })
                return _probeAllTask;

            // The list is materialised under the lock so the caller's enumerable is read once,
            // before the probe runs.
            _probeAllTask = RunProbeAllAsync(networks.Where(n => n?.Gateways != null).ToList());
            return _probeAllTask;
        }
    }

    private static async Task RunProbeAllAsync(List<NetworkModel> networks)
    {
        // Gateways shared by several networks are probed once; the first instance per Id is kept.
        List<Gateway> gateways = networks
            .SelectMany(n => n.Gateways)
            .Where(g => g?.Id != null)
            .GroupBy(g => g.Id)
            .Select(group => group.First())
            .ToList();

        if (gateways.Count == 0)
        {
            Log("Gateway probe: skipped — no gateways to measure");
            return;
        }

        // Read once before probing so the closing log reports the state the probe started in.
        bool connected = IsVpnConnected;

        Log($"Gateway probe: measuring latency of {gateways.Count} gateway(s) across {networks.Count} network(s)");

        Stopwatch stopwatch = Stopwatch.StartNew();

        await Task.WhenAll(gateways.Select(g => g.ProbeLatencyAsync()));

        stopwatch.Stop();

        // A gateway with no RTT yet counts as unreachable, so only values below the fallback are
        // tallied.
        int reachable = gateways.Count(g => (g.RoundtripTime ?? FallbackTimeout) < FallbackTimeout);
        string note = connected ? " (VPN connected — latency NOT cached; only liveness applied)" : string.Empty;

        Log($"Gateway probe: finished in {stopwatch.Elapsed.TotalSeconds:F3}s — {reachable} of {gateways.Count} gateway(s) reachable{note}");
    }

    /// <summary>
    /// Wires the networks provider and starts the hourly re-probe timer.
    /// </summary>
    public static void Bootstrap(Func<IEnumerable<NetworkModel>> networksProvider)
    {
        _networksProvider = networksProvider;

        lock (_gate)
        {
            // Created only once; further Bootstrap calls replace the provider but keep the running
            // timer. The first tick fires one interval after start, not immediately.
            _reprobeTimer ??= new Timer(
                _ =>
                {
                    Log("Gateway probe: hourly refresh — re-measuring all gateways");
                    // Goes through the single-flight path, so an hourly tick during a running
                    // probe joins it instead of starting another.
                    _ = ProbeAllGatewaysAsync(_networksProvider?.Invoke());
                },
                null,
                ReprobeInterval,
                ReprobeInterval);
        }
    }
}
