// Stand-in replacement for the websocket-sharp library's client, with only the members Lorrinia calls:
// the connection's state, in this order (callers compare with > Open).
namespace WebSocketSharp
{
    public enum WebSocketState : ushort
    {
        Connecting,
        Open,
        Closing,
        Closed
    }
}
