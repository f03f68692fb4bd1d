/*
 * Keeps an observable list of trusted Wi-Fi SSIDs and tracks the currently connected network. The
 * list comes from the user configuration when it supplies SSIDs the user may not change, and
 * otherwise from the JSON networks file. User additions and removals are written back to that file
 * under a static lock shared with the reader. WatchWirelessNetworks subscribes to connection
 * changes from WirelessNetworkUtility; each change re-reads the connected network and raises
 * ConnectedNetworkChanged and PropertyChanged when the SSID differs. Release undoes the
 * subscription and empties the list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using Lorrinia.Entities.DTOs.Auth;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Network;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.Services;

public class WirelessNetworksService : IWirelessNetworksService, INotifyPropertyChanged, IReleasable
{
  #region Fields

  private const int _updateDelay = 500;
  /// <summary>
  /// Static, so every instance serialises its file reads and rewrites on one lock.
  /// </summary>
  private static readonly object _fileLock = new();

  private IConfigurationService _configurationService;
  private ILogger _logger;
  private WifiNetworkInfo _currentWiFi;

  #endregion


  #region Uitlity Events

  public event PropertyChangedEventHandler PropertyChanged;
  public event EventHandler ConnectedNetworkChanged;

  #endregion


  #region Props

  public string ConnectedNetwork => _currentWiFi?.SSID;
  public ObservableCollection<WirelessNetwork> TrustedNetworks { get; private set; }

  #endregion


  #region ctor

  public WirelessNetworksService()
  {
    TrustedNetworks = [];

    _configurationService = ServiceLocator.GetConfigurationService();
    // The constructor does not load the list; it fills on the first WirelessNetworksConfigChanged.
    _configurationService.WirelessNetworksConfigChanged += (s, e) => Refresh();

    _logger = ServiceLocator.GetLogger();
  }

  #endregion


  #region API

  public void RefreshConnectedNetwork()
  {
    try
    {
      var prevWifi = _currentWiFi;
      var connectedWifi = WirelessNetworkUtility.GetConnectedNetworkInfo();

      _currentWiFi = connectedWifi;

      // Comparison is by SSID only, so a new info object for the same network replaces
      // _currentWiFi without raising events.
      if (connectedWifi?.SSID != prevWifi?.SSID)
      {
        ConnectedNetworkChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(ConnectedNetwork));
      }
    }
    catch (Exception ex)
    {
      // On failure the connection is treated as lost, with events raised only if one was known
      // before.
      if (_currentWiFi != null)
      {
        _currentWiFi = null;

        ConnectedNetworkChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(ConnectedNetwork));
      }

      _logger.LogInfoAsync($"___ Failed to detect connected Wi-Fi. {ex.GetFullMessage()}");
    }
  }

  public bool AddToTrustedNetworks()
  {
    if (ConnectedNetwork == null) return false;

    // The pattern matches only an explicit false, so a missing config, SSIDs entry or flag still
    // allows the change.
    if (_configurationService.UserConfig?.SSIDs?.CanUserChange is not null
        and false) return false;

    var existingNetwork = TrustedNetworks.FirstOrDefault(n => n.Ssid == ConnectedNetwork);

    if (existingNetwork == null)
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        TrustedNetworks.Add(new WirelessNetwork(ConnectedNetwork));
      });

      // Notifies on the collection only when it goes from empty to one entry; later additions rely
      // on the collection's own change events.
      if (TrustedNetworks.Count == 1)
      {
        OnPropertyChanged(nameof(TrustedNetworks));
      }

      SyncTrustedNetworks();

      return true;
    }

    return false;
  }

  public bool IsConnectedNetworkSecured()
  {
    try
    {
      return _currentWiFi?.IsSecured ?? false;
    }
    catch { return false; }
  }

  public void RemoveFromTrustedNetworks(string networkSsid)
  {
    if (_configurationService.UserConfig?.SSIDs?.CanUserChange is not null
        and false) return;

    var networkToRemove = TrustedNetworks.FirstOrDefault(n => n.Ssid == networkSsid);
    if (networkToRemove != null)
    {
      TrustedNetworks.Remove(networkToRemove);

      // Likewise notifies only when the last entry is removed.
      if (TrustedNetworks.Count == 0)
      {
        OnPropertyChanged(nameof(TrustedNetworks));
      }

      SyncTrustedNetworks();
    }
  }

  public void Release()
  {
    Application.Current.Dispatcher.Invoke(() =>
    {
      TrustedNetworks.Clear();
    });

    WirelessNetworkUtility.ConnectedNetworkChanged -= OnConnectedNetworkChanged;
    WirelessNetworkUtility.StopListening();
  }

  public void WatchWirelessNetworks()
  {
    WirelessNetworkUtility.ConnectedNetworkChanged += OnConnectedNetworkChanged;
    WirelessNetworkUtility.StartListening();
  }

  #endregion


  #region Event Handlers

  void OnConnectedNetworkChanged(object sender, EventArgs e)
  {
    _logger.LogInfoAsync("___ Wi-Fi change detected");

    RefreshConnectedNetwork();
  }

  #endregion


  #region private API

  void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

  private void Refresh()
  {
    // The file is the source when the configuration has no SSID list or lets the user change it;
    // otherwise the configured list replaces the contents and nothing is written to the file.
    if (_configurationService.UserConfig?.SSIDs?.Value is null
        || _configurationService.UserConfig.SSIDs?.CanUserChange is true)
    {
      ReadNetworksFromFile();
    }
    else
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        TrustedNetworks.Clear();

        var ssids = _configurationService.UserConfig?.SSIDs?.Value?
          .Select(ssid => new WirelessNetwork(ssid));

        if (ssids is null) return;

        foreach (var network in ssids)
        {
          TrustedNetworks.Add(network);
        }

        OnPropertyChanged(nameof(TrustedNetworks));
      });
    }
  }

  private void ReadNetworksFromFile()
  {
    // Clearing first means a missing or malformed file leaves the list empty.
    Application.Current.Dispatcher.Invoke(() =>
    {
      TrustedNetworks.Clear();
    });

    try
    {
      if (!File.Exists(ApplicationConstants.NetworksConfigFile))
        return;

      string json;
      // Only the read holds the file lock: the UI thread takes it in SyncTrustedNetworks, so
      // waiting for the dispatcher while holding it would deadlock.
      lock (_fileLock)
        json = File.ReadAllText(ApplicationConstants.NetworksConfigFile);
      var config = JsonSerializer.Deserialize<NetworksConfiguration>(json);

      if (config?.TrustedNetworks != null)
      {
        foreach (var ssid in config.TrustedNetworks)
        {
          Application.Current.Dispatcher.Invoke(() =>
          {
            TrustedNetworks.Add(new WirelessNetwork(ssid));
          });
        }
      }
    }
    catch (JsonException)
    {
      // A malformed file leaves the list empty.
    }
    finally
    {
      // Runs even after the early return for a missing file; exceptions other than JsonException
      // still propagate after this notification.
      OnPropertyChanged(nameof(TrustedNetworks));
    }
  }

  private void SyncTrustedNetworks()
  {
    lock (_fileLock)
    {
      try
      {
        NetworksConfiguration config;
        string fileContent;

        if (File.Exists(ApplicationConstants.NetworksConfigFile))
        {
          fileContent = File.ReadAllText(ApplicationConstants.NetworksConfigFile);
          // Reading the existing file keeps any other settings it holds; a file that deserialises
          // to null starts from an empty configuration.
          config = JsonSerializer.Deserialize<NetworksConfiguration>(fileContent) 
                    ?? new NetworksConfiguration();
        }
        else
          config = new NetworksConfiguration();

        config.TrustedNetworks = [.. TrustedNetworks.Select(n => n.Ssid)];

        fileContent = JsonSerializer.Serialize(config);

        FileUtility.SafeWriteAsync(ApplicationConstants.NetworksConfigFile, fileContent);
      }
      catch { /* ignore */ }
    }
  }

  #endregion
}
