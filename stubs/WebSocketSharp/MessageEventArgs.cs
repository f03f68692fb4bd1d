// Stand-in replacement for the websocket-sharp library's client, with only the members Lorrinia calls:
// one complete message received.
namespace WebSocketSharp
{
    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(bool isText, string data)
        {
            IsText = isText;
            Data = data;
        }

        /// <summary>True for a text message, false for a binary one.</summary>
        public bool IsText { get; }

        /// <summary>The message, decoded as UTF-8.</summary>
        public string Data { get; }
    }
}
