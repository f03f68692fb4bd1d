// Stand-in replacement for the websocket-sharp library's client, with only the members Lorrinia calls:
// the TLS settings for a wss:// connection.
using System.Security.Authentication;

namespace WebSocketSharp
{
    public class ClientSslConfiguration
    {
        /// <summary>
        /// The TLS versions offered for wss://; None leaves the choice to the OS. No effect for ws://.
        /// </summary>
        public SslProtocols EnabledSslProtocols { get; set; }
    }
}
