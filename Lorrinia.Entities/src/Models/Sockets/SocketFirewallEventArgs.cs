namespace Lorrinia.Entities.Models.Sockets
{
    /// <summary>
    /// The server turned a network's firewall on or off.
    /// </summary>
    public class SocketFirewallEventArgs : System.EventArgs
    {
        public SocketFirewallEventArgs(bool enable, string? networkId)
        {
            IsFirewallEnabled = enable;
            NetworkId = networkId ?? string.Empty;
        }

        public bool IsFirewallEnabled { get; }
        public string NetworkId { get; }
    }
}
