// Stand-in for the Lorrinia backend: the STOMP 1.2 endpoint at /user/lorrinia that pushes device events.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace Lorrinia.Stubs.Backend
{
    internal sealed class StompHub
    {
        private readonly ConcurrentDictionary<Device, byte> _devices = new();
        private long _messageId;

        public int SubscribedCount => _devices.Keys.Count(d => d.SubscriptionId != null);

        // Serves one device until it closes the socket or the stand-in stops.
        public async Task RunAsync(WebSocket socket, CancellationToken token)
        {
            var device = new Device(socket);
            _devices[device] = 0;
            var buffer = new byte[4096];
            var pending = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, token);
                        return;
                    }
                    var chars = new char[decoder.GetCharCount(buffer, 0, result.Count)];
                    decoder.GetChars(buffer, 0, result.Count, chars, 0);
                    pending.Append(chars);
                    await HandleFramesAsync(device, pending, token);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
                // The device went away or the stand-in is stopping.
            }
            finally
            {
                _devices.TryRemove(device, out _);
            }
        }

        // Sends the event to every subscribed device; returns how many got it.
        public async Task<int> BroadcastAsync(string json)
        {
            var sent = 0;
            foreach (var device in _devices.Keys)
            {
                if (device.SubscriptionId is not { } subscription)
                {
                    continue;
                }
                var id = Interlocked.Increment(ref _messageId);
                var frame = $"MESSAGE\ndestination:/user/queue/device\nmessage-id:{id}\nsubscription:{subscription}\n\n{json}\0";
                if (await device.SendAsync(frame, CancellationToken.None))
                {
                    sent++;
                }
            }
            return sent;
        }

        private static async Task HandleFramesAsync(Device device, StringBuilder pending, CancellationToken token)
        {
            while (true)
            {
                // Bare end-of-lines between frames are heart-beats.
                var skip = 0;
                while (skip < pending.Length && (pending[skip] == '\n' || pending[skip] == '\r'))
                {
                    skip++;
                }
                pending.Remove(0, skip);

                var text = pending.ToString();
                var end = text.IndexOf('\0');
                if (end < 0)
                {
                    return;
                }
                pending.Remove(0, end + 1);

                var lines = text[..end].Replace("\r", "").Split('\n');
                // Only CONNECT, STOMP and SUBSCRIBE are acted on. Unlike a STOMP 1.2 server, this
                // stub sends no RECEIPT when a frame asks for one and no ERROR for a bad frame. It
                // also keeps the subscription after an UNSUBSCRIBE.
                switch (lines[0])
                {
                    case "CONNECT":
                    case "STOMP":
                        await device.SendAsync("CONNECTED\nversion:1.2\nheart-beat:10000,10000\n\n\0", token);
                        break;
                    case "SUBSCRIBE":
                        // A device holds one subscription here, and a later SUBSCRIBE replaces its
                        // id, while STOMP 1.2 lets one connection hold several, each under its own
                        // id. A SUBSCRIBE without an id header gets "0", where STOMP 1.2 requires
                        // that header.
                        device.SubscriptionId = lines.Skip(1).TakeWhile(l => l.Length > 0)
                            .FirstOrDefault(l => l.StartsWith("id:"))?[3..] ?? "0";
                        break;
                    // ACK and the rest need no answer.
                }
            }
        }

        private sealed class Device(WebSocket socket)
        {
            private readonly SemaphoreSlim _sendLock = new(1, 1);

            public volatile string? SubscriptionId;

            // One frame per websocket message; sends never overlap.
            public async Task<bool> SendAsync(string frame, CancellationToken token)
            {
                await _sendLock.WaitAsync(token);
                try
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, token);
                    return true;
                }
                catch (WebSocketException)
                {
                    return false;
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }
    }
}
