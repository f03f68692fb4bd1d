// Stand-in replacement for the websocket-sharp library's client, with only the members Lorrinia calls:
// a WebSocket client over System.Net.WebSockets.ClientWebSocket. Connect() dials synchronously and
// raises OnOpen; messages, errors and the close are then raised from a receive thread.
using System.Net.WebSockets;
using System.Text;

namespace WebSocketSharp
{
    public class WebSocket : IDisposable
    {
        // How long Close() waits for the server's close frame before dropping the connection.
        private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(5);

        private readonly Uri _uri;
        private readonly ClientWebSocket _socket = new();
        private readonly object _sendLock = new();
        private HttpMessageInvoker? _invoker;
        private Thread? _receiver;
        private int _state = (int)WebSocketState.Connecting;

        public WebSocket(string url)
        {
            _uri = new Uri(url);
        }

        public event EventHandler? OnOpen;
        public event EventHandler<MessageEventArgs>? OnMessage;
        public event EventHandler<ErrorEventArgs>? OnError;
        public event EventHandler<CloseEventArgs>? OnClose;

        public WebSocketState ReadyState => (WebSocketState)Volatile.Read(ref _state);

        public ClientSslConfiguration SslConfiguration { get; } = new();

        /// <summary>
        /// Extra headers sent on the HTTP upgrade request.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>>? CustomHeaders { get; set; }

        /// <summary>
        /// Dials the server and returns once the connection is open (OnOpen raised) or has failed
        /// (OnError, then OnClose with code 1006).
        /// </summary>
        public void Connect()
        {
            try
            {
                if (CustomHeaders is not null)
                {
                    foreach (var header in CustomHeaders)
                    {
                        _socket.Options.SetRequestHeader(header.Key, header.Value);
                    }
                }

                // ClientWebSocket has no TLS version option of its own, so the upgrade goes through a
                // handler that carries it; a ws:// connection never uses it.
                _invoker = new HttpMessageInvoker(new SocketsHttpHandler
                {
                    SslOptions = { EnabledSslProtocols = SslConfiguration.EnabledSslProtocols }
                });
                _socket.ConnectAsync(_uri, _invoker, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Volatile.Write(ref _state, (int)WebSocketState.Closed);
                RaiseError("An exception has occurred while connecting.", ex);
                RaiseClose(1006, ex.Message);
                return;
            }

            Volatile.Write(ref _state, (int)WebSocketState.Open);
            try
            {
                OnOpen?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                RaiseError("An exception has occurred during the OnOpen event.", ex);
            }

            _receiver = new Thread(Receive) { IsBackground = true, Name = "WebSocket receive" };
            _receiver.Start();
        }

        /// <summary>
        /// Sends a text message. Concurrent sends are sent one after another.
        /// </summary>
        public void Send(string data)
        {
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(data));
            lock (_sendLock)
            {
                _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Closes the connection gracefully: sends a close frame and waits for the server's answer,
        /// after which OnClose is raised. Does nothing unless the connection is open.
        /// </summary>
        public void Close()
        {
            Close(WebSocketCloseStatus.NormalClosure);
        }

        /// <summary>
        /// Closes the connection as going away (1001) if it is open, then releases it.
        /// </summary>
        public void Dispose()
        {
            Close(WebSocketCloseStatus.EndpointUnavailable);
            _socket.Dispose();
            _invoker?.Dispose();
        }

        private void Close(WebSocketCloseStatus status)
        {
            if (Interlocked.CompareExchange(ref _state, (int)WebSocketState.Closing, (int)WebSocketState.Open) != (int)WebSocketState.Open)
            {
                return;
            }

            try
            {
                lock (_sendLock)
                {
                    _socket.CloseOutputAsync(status, null, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                // The connection is already gone; the receive thread sees that and raises OnClose.
            }

            // The receive thread takes the server's close frame and raises OnClose. Called from a
            // handler on that thread, there is nothing to wait for.
            if (_receiver is not null && _receiver != Thread.CurrentThread && !_receiver.Join(CloseWait))
            {
                _socket.Abort();
            }
        }

        // Reads until the connection closes, raising OnMessage for each complete message.
        private void Receive()
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        var status = result.CloseStatus ?? WebSocketCloseStatus.Empty;
                        if (_socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        {
                            // The server closed first: answer its close frame.
                            Volatile.Write(ref _state, (int)WebSocketState.Closing);
                            try
                            {
                                lock (_sendLock)
                                {
                                    _socket.CloseOutputAsync(status, status == WebSocketCloseStatus.Empty ? null : result.CloseStatusDescription, CancellationToken.None).GetAwaiter().GetResult();
                                }
                            }
                            catch (Exception)
                            {
                                // The server may already have dropped the connection.
                            }
                        }

                        Volatile.Write(ref _state, (int)WebSocketState.Closed);
                        RaiseClose((ushort)status, result.CloseStatusDescription ?? string.Empty);
                        return;
                    }

                    // Fragments are gathered and decoded together, so a character split across
                    // frames survives.
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    var args = new MessageEventArgs(
                        result.MessageType == WebSocketMessageType.Text,
                        Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    try
                    {
                        OnMessage?.Invoke(this, args);
                    }
                    catch (Exception ex)
                    {
                        RaiseError("An exception has occurred during an OnMessage event.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // The connection dropped. When our own close timed out or Dispose cut it, that is no error.
                if (Interlocked.Exchange(ref _state, (int)WebSocketState.Closed) != (int)WebSocketState.Closing)
                {
                    RaiseError("An exception has occurred while receiving.", ex);
                }
                RaiseClose(1006, ex.Message);
            }
        }

        // A failing OnError or OnClose handler is dropped, as the library did; on the receive thread
        // it would otherwise end the process.
        private void RaiseError(string message, Exception exception)
        {
            try
            {
                OnError?.Invoke(this, new ErrorEventArgs(message, exception));
            }
            catch (Exception)
            {
            }
        }

        private void RaiseClose(ushort code, string reason)
        {
            try
            {
                OnClose?.Invoke(this, new CloseEventArgs(code, reason));
            }
            catch (Exception)
            {
            }
        }
    }
}
