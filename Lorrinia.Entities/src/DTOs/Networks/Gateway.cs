/*
 * Describes a gateway as deserialized from the server, with Status read from its enum name by the
 * string converter. It also keeps a measured round-trip time that notifies listeners only when the
 * value really changes.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Lorrinia.Entities.Enums;

namespace Lorrinia.Entities.DTOs.Networks
{
    /// <summary>
    /// One VPN gateway of a network. RoundtripTime is the last measured latency in ms (null until
    /// measured, 1000000 when unreachable) and raises PropertyChanged so lists re-sort.
    /// </summary>
    public class Gateway : INotifyPropertyChanged
    {
        private long? _roundtripTime;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; set; } = string.Empty;
        public string PublicIp { get; set; } = string.Empty;

        [JsonConverter(typeof(JsonStringEnumConverter<GatewayStatus>))]
        public GatewayStatus Status { get; set; }
        /// <summary>
        /// NetworkModel reads RegionId first and falls back to Region.Id, so either one may carry
        /// the region.
        /// </summary>
        public string? RegionId { get; set; }
        public Region? Region { get; set; }

        public long? RoundtripTime
        {
            get => _roundtripTime;
            set
            {
                // An equal value returns early, so measuring 42 ms twice raises only one
                // notification.
                if (_roundtripTime == value) return;
                _roundtripTime = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RoundtripTime)));
            }
        }

        /// <summary>
        /// Lets callers pass a plain long; after this call the property is never null.
        /// </summary>
        public void UpdateRoundtripTime(long roundtripTime) => RoundtripTime = roundtripTime;

        /// <summary>
        /// Only ACTIVE counts; NetworkModel drops every gateway for which this returns false.
        /// </summary>
        public bool IsActive() => Status == GatewayStatus.ACTIVE;
    }

    public class Region
    {
        public string Id { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
    }
}
