/*
 * Base shape for a VPN client over its config type: a state, events for state, errors and byte
 * counts, and Connect, Disconnect and RequestState. Log prefixes each message and writes nothing
 * while no logger is set.
 */
using VPNManager.Common.Utils;

namespace VPNManager.Common
{
    public abstract class VpnClient<TConfig>
    {
        protected ILogger? _logger;

        public abstract VpnState State { get; set; }

        public abstract event EventHandler<VpnState>? StateReceived;

        public abstract event EventHandler<SocketErrorEventArgs>? ErrorOccured;

        public abstract event EventHandler<BytesResponseEventArgs>? BytesReceived;

        public abstract void Connect(TConfig config, CancellationToken? cancellationToken);

        public abstract void Disconnect();

        public abstract void RequestState();

        /// <summary>
        /// For example, Log("x") writes "[VPN] x".
        /// </summary>
        protected virtual void Log(string message, string prefix = "[VPN]", string? fileName = null)
        {
            _logger?.Log($"{prefix} {message}", fileName);
        }
    }
}
