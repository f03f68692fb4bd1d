using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Enums;

namespace Lorrinia.Entities.Models.Network
{
    /// <summary>
    /// A network as the client shows and dials it: its active gateways, its connection state and
    /// the per-network settings the server pushes (split tunnelling, firewall, private DNS).
    /// </summary>
    public class NetworkModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The round-trip time that marks a gateway unreachable.
        /// </summary>
        private const long UnreachableRtt = 1000000;

        private string _name;
        private ConnectionState _state;
        private List<PrivateDns> _privateDns;

        public event PropertyChangedEventHandler? PropertyChanged;

        public NetworkModel(DTOs.Networks.Network network)
        {
            Id = network.Id;
            _name = network.Name;
            SplitTunnelling = network.SplitTunnelling;
            IsFirewallEnabled = network.IsFirewallEnabled;
            _privateDns = network.PrivateDns ?? [];
        }

        public Guid Id { get; }

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        public ObservableCollection<Gateway> Gateways { get; } = [];

        public ConnectionState State
        {
            get => _state;
            set { _state = value; OnPropertyChanged(); }
        }

        public Gateway? CurrentGateway { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public bool SplitTunnelling { get; set; }
        public bool IsFirewallEnabled { get; set; }

        /// <summary>
        /// The private DNS settings for the current gateway's region, or for the whole network.
        /// </summary>
        private IEnumerable<PrivateDns> ActivePrivateDns
        {
            get
            {
                var regionId = CurrentGateway?.RegionId ?? CurrentGateway?.Region?.Id;
                return _privateDns.Where(d => d.Enabled && (d.RegionId == null || d.RegionId == regionId));
            }
        }

        public bool PrivateDnsActive => ActivePrivateDns.Any();
        public List<string> ActiveDnsIps => ActivePrivateDns.SelectMany(d => d.DnsIps).Distinct().ToList();
        public List<string> ActiveSearchDomains => ActivePrivateDns.SelectMany(d => d.SearchDomains).Distinct().ToList();

        /// <summary>
        /// Turns private DNS on or off for one region, or for every region when none is given.
        /// </summary>
        public void ApplyPrivateDnsChange(string? regionId, bool enabled)
        {
            foreach (var dns in _privateDns.Where(d => regionId == null || d.RegionId == regionId))
            {
                dns.Enabled = enabled;
            }
        }

        /// <summary>
        /// Updates this model in place from a fresh server item: the settings, and the active
        /// gateways (new ones added, vanished or deactivated ones removed, known ones updated so
        /// their measured latency is kept).
        /// </summary>
        public void UpdateFromDto(NetworkResponse dto)
        {
            Name = dto.Network.Name;
            SplitTunnelling = dto.Network.SplitTunnelling;
            IsFirewallEnabled = dto.Network.IsFirewallEnabled;
            _privateDns = dto.Network.PrivateDns ?? [];

            var fresh = dto.Gateways.Where(g => g.IsActive()).ToList();
            foreach (var stale in Gateways.Where(g => fresh.All(f => f.Id != g.Id)).ToList())
            {
                Gateways.Remove(stale);
            }

            foreach (var gateway in fresh)
            {
                var known = Gateways.FirstOrDefault(g => g.Id == gateway.Id);
                if (known == null)
                {
                    Gateways.Add(gateway);
                    continue;
                }
                known.PublicIp = gateway.PublicIp;
                known.Status = gateway.Status;
                known.RegionId = gateway.RegionId;
                known.Region = gateway.Region;
            }
        }

        /// <summary>
        /// The active, measured and reachable gateway with the lowest round trip, skipping the
        /// excluded ids; null when there is none.
        /// </summary>
        public Gateway? GetFastestGateway(HashSet<string> excludedIds)
        {
            return Gateways
                .Where(g => g != null && g.IsActive() && !excludedIds.Contains(g.Id)
                    && g.RoundtripTime is not null && g.RoundtripTime < UnreachableRtt)
                .OrderBy(g => g.RoundtripTime)
                .FirstOrDefault();
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
