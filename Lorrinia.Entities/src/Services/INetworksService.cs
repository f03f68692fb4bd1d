/*
 * Declares the network list service: two observable collections of NetworkModel, a nullable
 * selected network, and async calls to load or refresh networks and warm a gateway cache. It
 * raises events when the selection changes, when the list is updated and when a disconnect is
 * required.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Network;

namespace Lorrinia.Entities.Services;

public interface INetworksService : INotifyPropertyChanged, IReleasable
{
	event EventHandler NetworkDisconnectRequired;
    event EventHandler<NetworkModel?> SelectedNetworkChanged;
	event EventHandler NetworksUpdated;

	/// <summary>
	/// Both lists are ObservableCollection instances, so bound views see items as they are added or
	/// removed.
	/// </summary>
	ObservableCollection<NetworkModel> Networks { get; }
	ObservableCollection<NetworkModel> QuickAccessNetworks { get; }
	NetworkModel? SelectedNetwork { get; set; }

	/// <summary>
	/// One method handles both connecting and disconnecting, and its network argument is optional
	/// and nullable.
	/// </summary>
	void ConnectDisconnectNetwork(NetworkModel? network = null);
    void UpdateLastNetworksCallback(NetworkModel? network);
	Task InitNetworksAsync();
	Task RefreshNetworkAsync(Guid networkId);
	Task RefreshAllNetworksAsync(bool force = false);
	Task WarmGatewayCacheAsync();
}
