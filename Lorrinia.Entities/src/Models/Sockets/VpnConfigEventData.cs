/*
 * Pushes that change a network's tunnel settings share a base holding the target network id, set
 * only through the protected constructor. Each subclass adds the setting that changed.
 */
namespace Lorrinia.Entities.Models.Sockets
{
    /// <summary>
    /// Base of the socket pushes that change a network's tunnel configuration.
    /// </summary>
    public abstract class VpnConfigEventData
    {
        protected VpnConfigEventData(string? networkId)
        {
            NetworkId = networkId;
        }

        public string? NetworkId { get; }
    }

    public class SplitTunnelingEventData : VpnConfigEventData
    {
        /// <summary>
        /// The parameter is non-nullable here, but the inherited property stays nullable.
        /// </summary>
        public SplitTunnelingEventData(string networkId, bool enabled) : base(networkId)
        {
            IsEnabled = enabled;
        }

        public bool IsEnabled { get; }
    }

    public class PrivateDnsEventData : VpnConfigEventData
    {
        /// <summary>
        /// A null regionId means every region, the same meaning NetworkModel.ApplyPrivateDnsChange
        /// gives a null region.
        /// </summary>
        public PrivateDnsEventData(string? networkId, string? regionId, bool enabled) : base(networkId)
        {
            RegionId = regionId;
            IsEnabled = enabled;
        }

        public string? RegionId { get; }
        public bool IsEnabled { get; }
    }
}
