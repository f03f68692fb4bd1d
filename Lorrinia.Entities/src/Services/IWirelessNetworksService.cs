/*
 * Declares a Wi-Fi tracker exposing the nullable name of the connected network and an observable
 * list of trusted networks, with a call to watch networks.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Network;

namespace Lorrinia.Entities.Services;

public interface IWirelessNetworksService : INotifyPropertyChanged, IReleasable
{
	event EventHandler? ConnectedNetworkChanged;

	string? ConnectedNetwork { get; }
	ObservableCollection<WirelessNetwork> TrustedNetworks { get; }

	void RefreshConnectedNetwork();
	/// <summary>
	/// Adding takes no SSID and returns a bool, whereas removal names the SSID and returns nothing.
	/// </summary>
	bool AddToTrustedNetworks();
	bool IsConnectedNetworkSecured();
	void RemoveFromTrustedNetworks(string networkSsid);
	void WatchWirelessNetworks();
}
