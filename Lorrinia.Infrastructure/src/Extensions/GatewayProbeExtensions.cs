using System.Diagnostics;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Infrastructure.Constants;

namespace Lorrinia.Infrastructure.Extensions;

/// <summary>
/// Gateway reachability through the probe endpoint (ApplicationConstants.ProbeUrl); any HTTP
/// answer counts as alive. Results go to the gateway and to PingProbeManager.
/// </summary>
public static class GatewayProbeExtensions
{
    private static readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan QuickProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Measures one round trip and records it.
    /// </summary>
    public static Task ProbeLatencyAsync(this Gateway gateway) => MeasureAsync(gateway, 1);

    /// <summary>
    /// Re-measures every gateway of the network, averaging three round trips each.
    /// </summary>
    public static Task RefreshGatewaysRTT(this NetworkModel network) =>
        Task.WhenAll(network.Gateways.ToList().Select(g => MeasureAsync(g, 3)));

    /// <summary>
    /// One short probe, recording nothing.
    /// </summary>
    public static async Task<bool> IsGatewayReachableQuickAsync(this Gateway gateway) =>
        await ProbeAsync(gateway.PublicIp, QuickProbeTimeout) is not null;

    /// <summary>
    /// The gateway answered its last measurement.
    /// </summary>
    public static bool IsReady(this Gateway gateway) =>
        gateway.RoundtripTime is { } rtt && rtt < ApplicationConstants.UnreachableGatewayRtt;

    /// <summary>
    /// Whether the probe endpoint at the address answers within the timeout.
    /// </summary>
    public static async Task<bool> IsAliveAsync(this string ip, int timeoutSeconds) =>
        await ProbeAsync(ip, TimeSpan.FromSeconds(timeoutSeconds)) is not null;

    /// <summary>
    /// A gateway that never answers is marked dead. One that answers is marked alive; its
    /// average round trip is recorded only while the VPN is down, since through the tunnel it
    /// would not be the gateway's own.
    /// </summary>
    private static async Task MeasureAsync(Gateway gateway, int samples)
    {
        var rtts = new List<long>();
        for (int i = 0; i < samples; i++)
        {
            if (await ProbeAsync(gateway.PublicIp, ProbeTimeout) is { } rtt)
                rtts.Add(rtt);
        }

        if (rtts.Count == 0)
        {
            PingProbeManager.MarkAsDied(gateway.Id);
            gateway.UpdateRoundtripTime(ApplicationConstants.UnreachableGatewayRtt);
            return;
        }

        PingProbeManager.MarkAsAliveIfDead(gateway.Id);
        if (PingProbeManager.IsVpnConnected)
            return;

        long average = (long)rtts.Average();
        PingProbeManager.RecordRtt(gateway.Id, average);
        gateway.UpdateRoundtripTime(average);
    }

    /// <summary>
    /// The round trip in ms of one probe request, or null when nothing answered in time.
    /// </summary>
    private static async Task<long?> ProbeAsync(string ip, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var response = await _http.GetAsync(string.Format(ApplicationConstants.ProbeUrl, ip), HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return Math.Max(1, stopwatch.ElapsedMilliseconds);
        }
        catch
        {
            return null;
        }
    }
}
