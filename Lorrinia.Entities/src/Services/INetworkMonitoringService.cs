/*
 * Declares a connectivity monitor with explicit start and stop calls, an async internet check that
 * can use a cache, and events for connection state and network path.
 */
using System.Net.NetworkInformation;

namespace Lorrinia.Entities.Services;

public interface INetworkMonitoringService
{
    void StartMonitoring();
    void StopMonitoring();
    Task<bool> CheckInternetConnectionAsync(bool useCache = false);
    event EventHandler<bool>? InternetConnectionStateChanged;
    event EventHandler? NetworkPathChanged;
    IReadOnlyList<string> ProbeHosts { get; }
}
