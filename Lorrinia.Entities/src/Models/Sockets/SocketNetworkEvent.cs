/*
 * Two revocation pushes share an empty base, so a handler can accept either one. Each constructor
 * drops null ids from the pushed list, so the id lists it keeps never contain null.
 */
using System.Collections.Generic;

namespace Lorrinia.Entities.Models.Sockets
{
    /// <summary>
    /// Base of the socket pushes that revoke access to networks or gateways.
    /// </summary>
    public abstract class SocketNetworkEvent
    {
    }

    public class RemoveNetworkAccessEvent : SocketNetworkEvent
    {
        public RemoveNetworkAccessEvent(List<string?> networkIds)
        {
            // OfType<string> drops nulls: ["a", null, "b"] becomes ["a", "b"]; a null list itself
            // throws.
            RemovedNetworksIds = networkIds.OfType<string>().ToList();
        }

        public List<string> RemovedNetworksIds { get; }
    }

    public class RemoveGatewayAccessEvent : SocketNetworkEvent
    {
        public RemoveGatewayAccessEvent(string? networkId, List<string?> gatewayIds)
        {
            NetworkId = networkId;
            RemovedGatewayIds = gatewayIds.OfType<string>().ToList();
        }

        /// <summary>
        /// Kept exactly as given, so unlike the gateway ids it may be null.
        /// </summary>
        public string? NetworkId { get; }
        public List<string> RemovedGatewayIds { get; }
    }
}
