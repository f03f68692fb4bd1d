/*
 * Envelope that SocketClient.SendMessage serializes to JSON: a command, its value and the sender.
 */
namespace VPNManager.Common.Utils.Sockets
{
    public class SocketMessage
    {
        public string? Command { get; set; }
        public object? Value { get; set; }
        public string? Sender { get; set; }
    }
}
