/*
 * Base for a socket peer. Subclasses supply ConnectAsync and ReceiveDataAsync, set Client and may
 * read into the shared 8192-byte Buffer. This class sends JSON messages and closes the socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VPNManager.Common.Utils.Sockets
{
    public abstract class SocketClient
    {
        /// <summary>
        /// Serializes sends, so the bytes of two messages written from different threads do not
        /// interleave.
        /// </summary>
        private readonly object _sendLock = new object();

        public IPEndPoint Endpoint { get; }

        protected Socket? Client { get; set; }

        protected byte[] Buffer { get; } = new byte[8192];

        protected SocketClient(IPEndPoint endpoint)
        {
            Endpoint = endpoint;
        }

        public abstract Task ConnectAsync();

        protected abstract Task ReceiveDataAsync();

        public virtual void Disconnect()
        {
            try
            {
                // Shutdown errors are ignored so that Close still runs.
                Client?.Shutdown(SocketShutdown.Both);
            }
            catch { }
            Client?.Close();
        }

        // One JSON message per write; nothing is sent while no peer is connected.
        public void SendMessage(SocketMessage message)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
            lock (_sendLock)
            {
                try
                {
                    // IsRunning also returns false for a null Client, so the Client! below is only
                    // reached with a connected socket.
                    if (Client.IsRunning())
                    {
                        Client!.Send(bytes);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
