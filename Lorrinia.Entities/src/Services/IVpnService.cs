/*
 * Declares the VPN connection contract. It exposes both a WireGuardClient and an OpenVpnClient,
 * together with the current network, protocol and ConnectionState. It raises events for state,
 * protocol and public IP changes and for a disable state. Connecting, waiting for disconnect and
 * creating a session are async, while reconnecting and disconnecting are synchronous.
 */
using VPNManager.OpenVpn;
using VPNManager.WireGuard;
using System.ComponentModel;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Network;

namespace Lorrinia.Entities.Services;

public interface IVpnService : INotifyPropertyChanged, IAsyncReleasable
{
	event EventHandler<ConnectionState>? ConnectionStateChanged;
	event EventHandler<VpnProtocol>? VpnProtocolChanged;
	event EventHandler? PublicIpChanged;
	event EventHandler? DisableStateActivated;
    WireGuardClient WireguardClient { get; }
    OpenVpnClient OpenVpnClient { get; }
    NetworkModel? CurrentNetwork { get; }
    VpnProtocol VpnProtocol { get; }
    ConnectionState State { get; }
	bool IsReconnecting { get; }

	/// <summary>
	/// isNewCycle defaults to true, so a plain ConnectAsync() call passes true.
	/// </summary>
	Task ConnectAsync(bool isNewCycle = true);
	Task WaitForDisconnectAsync(CancellationToken token);
	Task CreateActiveSessionAsync();
    /// <summary>
    /// Reconnect and InvokeDisconnectEvent both take an optional sender that defaults to null.
    /// </summary>
    void Reconnect(object? sender = null);
    void Disconnect();
	void AlwaysOnActionRequired(bool action);
	void InvokeDisconnectEvent(object? sender = null);
	void UpdateStateOnLaunch(AuthState authState);
}
