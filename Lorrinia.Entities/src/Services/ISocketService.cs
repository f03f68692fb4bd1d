/*
 * Declares an event source that is started asynchronously with a cancellation token and can later
 * be disconnected, disposed and released. It raises events for network removal, firewall changes,
 * VPN config changes, granted networks, profile changes and new versions.
 */
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Sockets;

namespace Lorrinia.Entities.Services;

public interface ISocketService : IDisposable, IReleasable
{
	/// <summary>
	/// The event payload types are qualified with Models.Sockets even though that namespace is
	/// imported.
	/// </summary>
	event EventHandler<Models.Sockets.SocketNetworkEvent> RemoveNetworkEvent;
	event EventHandler<Models.Sockets.SocketFirewallEventArgs> FirewallEvent;
	event EventHandler<Models.Sockets.VpnConfigEventData> VpnConfigChangedEvent;
	event EventHandler GrantNetworkEvent;
	event EventHandler UserProfileChangedEvent;
	event EventHandler NewVersionEvent;

	Task InitializeAsync(CancellationToken token);
	void Disconnect();
}
