// Stand-in replacement for the websocket-sharp library's client, with only the members Lorrinia calls:
// the connection closed, with the close frame's status code and reason (1006 when it dropped).
namespace WebSocketSharp
{
    public class CloseEventArgs : EventArgs
    {
        internal CloseEventArgs(ushort code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public ushort Code { get; }

        public string Reason { get; }
    }
}
