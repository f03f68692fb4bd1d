using System;
using System.Collections.Generic;

namespace Lorrinia.Entities.DTOs.Networks
{
    /// <summary>
    /// One item of GET /networks/me: the network and all of its gateways, inactive ones included.
    /// </summary>
    public class NetworkResponse
    {
        public Network Network { get; set; } = new();
        public List<Gateway> Gateways { get; set; } = [];
    }

    public class Network
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool SplitTunnelling { get; set; }
        public bool IsFirewallEnabled { get; set; }
        /// <summary>
        /// Private DNS per region; a null RegionId applies to every region of the network.
        /// </summary>
        public List<PrivateDns>? PrivateDns { get; set; }
    }

    public class PrivateDns
    {
        public string? RegionId { get; set; }
        public bool Enabled { get; set; }
        public List<string> DnsIps { get; set; } = [];
        public List<string> SearchDomains { get; set; } = [];
    }

    /// <summary>
    /// The request for one gateway's tunnel configuration.
    /// </summary>
    public class NetworkContext
    {
        public string SerialId { get; set; } = string.Empty;
        public string NetworkId { get; set; } = string.Empty;
        public string GatewayId { get; set; } = string.Empty;
    }

    /// <summary>
    /// The local networksConfig.json, shared by the networks and Wi-Fi services.
    /// </summary>
    public class NetworksConfiguration
    {
        public List<string>? QuickAccessNetworks { get; set; }
        public string? LastSelectedNetwork { get; set; }
        public List<string>? TrustedNetworks { get; set; }
    }
}
