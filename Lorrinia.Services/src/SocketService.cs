using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Models.Sockets;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Utilities.WMI;
using Lorrinia.Infrastructure.Utilities.Network;
using WebSocketSharp;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Entities.Enums;
using Microsoft.Win32;
using Lorrinia.Infrastructure.Utilities.API;
using Lorrinia.Infrastructure.Extensions;

namespace Lorrinia.Services;

/// <summary>
/// STOMP over WebSocket client (bearer auth, CONNECT/SUBSCRIBE/heart-beat framing, reconnect cadence).
/// </summary>
public class SocketService : ISocketService
{
    // Injected
    private IAuthService _authService;
    private readonly INetworkMonitoringService _networkMonitoringService;
    private readonly ILogger _logger;
    private CancellationToken _authCancellationToken;

    // Socket
    private SocketParams? _socketParams;
    private System.Threading.Timer _heartbeatTimer;
    private WebSocketSharp.WebSocket? _webSocket;
    private const int _reconnectDelay = 60000;
    private int _subId;

    // When did we last attempt to dial the broker? Used to avoid hammering it when many
    // transition events arrive at once.
    private DateTime? _lastSocketDialAt;
    private static readonly TimeSpan _socketDialCooldown = TimeSpan.FromSeconds(5);
    // Serialises the redials, so two of them can't both replace the socket.
    private readonly object _dialLock = new();

    public event EventHandler<SocketNetworkEvent>? RemoveNetworkEvent;
    public event EventHandler<SocketFirewallEventArgs>? FirewallEvent;
    public event EventHandler<VpnConfigEventData>? VpnConfigChangedEvent;
    public event EventHandler? GrantNetworkEvent;
    public event EventHandler? UserProfileChangedEvent;
    public event EventHandler? NewVersionEvent;

    /// <summary>
    /// Initializes a new instance of the <see cref="SocketService"/> class. Injected
    /// </summary>
    public SocketService(
        IAuthService authService,
        INetworkMonitoringService networkMonitoringService,
        ILogger logger
    )
    {
        _logger = logger;
        _authService = authService;
        _networkMonitoringService = networkMonitoringService;
        _subId = 0;
        // re-establish the socket after wake from sleep
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // re-establish the socket when the network comes back or the network path changes
        _networkMonitoringService.InternetConnectionStateChanged += OnInternetStateChangedForSocket;
        _networkMonitoringService.NetworkPathChanged += OnNetworkPathChangedForSocket;
    }

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken token)
    {
        // Save token for reconnects
        _authCancellationToken = token;

        // keep retrying every 60 s until a sign-in context is available
        while (!token.IsCancellationRequested)
        {
            try
            {
                var signInContext = await _authService.GetSignInContextAsync();
                if (signInContext is null)
                {
                    // No sign-in context ends the loop without retrying. Later connects come from
                    // the power and network events.
                    break;
                }
                Connect(signInContext);
                break;
            }
            catch
            {
                // Any failure waits 60 s and retries. Cancellation during the wait throws out of
                // this method instead of looping.
                await Task.Delay(_reconnectDelay, _authCancellationToken);
            }
        }
    }

    /// <inheritdoc />
    public async Task ReconnectSocketAsync()
    {
        // Honour shutdown/sign-out
        if (_authCancellationToken.IsCancellationRequested)
        {
            return;
        }

        // The socket this reconnect is for: a dial meanwhile replaces it and makes this one stale.
        var socket = _webSocket;

        // Every reconnect waits 60 s first. A cancelled token throws here, so nothing is dialled
        // after sign-out.
        await Task.Delay(_reconnectDelay, _authCancellationToken);

        _logger.LogInfoAsync("Initiating socket reconnect.");
        var context = await _authService.GetSignInContextAsync();
        if (context is null)
        {
            // No sign-in yet — wait and try again.
            await Task.Delay(_reconnectDelay, _authCancellationToken);
            // Retries recursively while there is no sign-in context, about every 120 s (60 s here
            // plus 60 s at the top).
            await ReconnectSocketAsync();
            return;
        }

        lock (_dialLock)
        {
            // Another dial came first (the other handler of the same drop, or a re-establish), or
            // the socket is open: dialling would replace an open socket without closing it.
            if (_webSocket != socket || _webSocket is { ReadyState: WebSocketState.Open })
            {
                return;
            }
            Connect(context);
        }
    }

    /// <inheritdoc />
    public void Connect(SignInContext signInContext)
    {
        try
        {
            InitWebSocket(signInContext);

            // Set after InitWebSocket, because that call replaces _webSocket with a new instance.
            _webSocket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

            _webSocket.CustomHeaders = new[]
            {
                new KeyValuePair<string, string>("Authorization", $"Bearer {signInContext.AccessToken}"),
                new KeyValuePair<string, string>("Workspace", signInContext.Workspace)
            };

            // log the exact URL we're about to dial
            _logger.LogInfoAsync("Socket: dialling " + App.URLsSocket.TrimEnd('/') + "/user/lorrinia");

            // skip the dial entirely while the app is shutting down / signing out
            if (_authCancellationToken.IsCancellationRequested)
            {
                return;
            }

            // record the dial attempt so rapid re-establish events respect _socketDialCooldown
            _lastSocketDialAt = DateTime.UtcNow;

            // connect
            _webSocket.Connect();
        }
        catch (Exception ex)
        {
            _logger.LogErrorAsync($"Exception while connecting: {ex}");
        }
    }

    /// <summary>
    /// After resume from sleep/hibernate, verifies internet reachability and reconnects the WebSocket.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Power mode changed event arguments.</param>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume)
        {
            return;
        }

        // Wake forces a redial even if the socket reports Open, since its state may be stale after
        // sleep.
        _ = ReestablishAsync("woke from sleep", force: true);
    }

    /// <summary>
    /// When internet reachability returns, verifies it and reconnects the WebSocket.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="online">Whether the internet is reachable.</param>
    private void OnInternetStateChangedForSocket(object sender, bool online)
    {
        if (!online)
        {
            return;
        }

        // Going offline is ignored here. Only the return of reachability triggers a forced redial.
        _ = ReestablishAsync("internet reachability changed", force: true);
    }

    /// <summary>
    /// When the network path changes, makes sure the socket is connected again.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OnNetworkPathChangedForSocket(object sender, EventArgs e)
    {
        // nothing to do while the socket is open
        if (_webSocket is { ReadyState: WebSocketState.Open })
        {
            return;
        }
        _ = ReestablishAsync("network path changed", force: false);
    }

    /// <summary>
    /// Shared verify-then-dial path for socket re-establishment: checks internet reachability first,
    /// then disconnects and connects again with a fresh sign-in context.
    /// </summary>
    /// <param name="reason">Human-readable reason, logged for diagnostics.</param>
    /// <param name="force">
    /// True to dial regardless of <see cref="_socketDialCooldown"/>; false to skip when the last dial
    /// attempt happened within that cooldown.
    /// </param>
    public async Task ReestablishAsync(string reason, bool force)
    {
        try
        {
            if (_authCancellationToken.IsCancellationRequested)
            {
                return;
            }
            // Forced callers (wake, internet back) always dial. Unforced callers are dropped if
            // the last dial was under 5 s ago, so a burst of path-change events produces a single
            // dial.
            if (!force && _lastSocketDialAt is { } last && DateTime.UtcNow - last < _socketDialCooldown)
            {
                return; // dialled too recently
            }

            var online = await _networkMonitoringService.CheckInternetConnectionAsync(true);
            if (!online)
            {
                _logger.LogInfoAsync($"Socket: skipping re-connect after {reason} — no internet yet; will retry when it returns");
                return;
            }

            _logger.LogInfoAsync($"Socket: re-connecting after {reason} (client reported ReadyState={_webSocket?.ReadyState.ToString() ?? "null"})");
            var signInContext = await _authService.GetSignInContextAsync();
            if (signInContext is null)
            {
                return;
            }
            // Close the old socket before building a new one. Its OnClose handler is removed
            // first, so only this path dials and no second delayed reconnect runs. The lock keeps a
            // concurrent re-establish or reconnect from dialling beside it.
            lock (_dialLock)
            {
                Disconnect();
                Connect(signInContext);
            }
        }
        catch (Exception ex)
        {
            _logger.LogErrorAsync($"Socket: re-connect after {reason} failed: {ex.GetFullMessage()}");
        }
    }

    /// <inheritdoc />
    public void Disconnect()
    {
        // skip if never connected, or already closing/closed out (double-close attempts)
        if (_webSocket is null || _webSocket.ReadyState > WebSocketState.Open)
        {
            return;
        }

        _logger.LogInfoAsync("Disconnecting socket...");
        // Detach the close handler before closing. Otherwise this deliberate close would run
        // OnSocketClose and schedule a reconnect 60 s later.
        _webSocket.OnClose -= OnSocketClose;
        _webSocket.Close();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _webSocket?.Dispose();
        // Clearing the params makes the next InitWebSocket rebuild them from the current sign-in
        // context.
        _socketParams = null!;
    }

    /// <inheritdoc />
    public void Release()
    {
        Disconnect();
        Dispose();
    }

    // creates the WebSocket and wires up its handlers
    private void InitWebSocket(SignInContext signInContext)
    {
        var url = App.URLsSocket.TrimEnd('/') + "/user/lorrinia";

        // ??= keeps the parameters from the first connect. The device serial and user id stay
        // fixed across reconnects until Dispose clears them.
        _socketParams ??= new SocketParams(url, OperatingSystemDataUtility.GetOsData()?.SerialNumber, signInContext.User?.Id);

        _webSocket = new WebSocketSharp.WebSocket(url);
        _webSocket.OnOpen += (_, _) =>
        {
            try
            {
                if (_webSocket?.ReadyState == WebSocketState.Open)
                {
                    var connectFrame = BuildStompFrame(
                        "CONNECT",
                        new Dictionary<string, string>
                        {
                            { "accept-version", "1.1,1.2" },
                            { "heart-beat", "10000,10000" },
                            { "deviceSerial", _socketParams.DeviceSerial }
                        });

                    _logger.LogInfoAsync($"Sending connect-frame: {connectFrame}");
                    // The CONNECT frame goes out only if the socket is still open when OnOpen
                    // runs.
                    _webSocket?.Send(connectFrame);
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorAsync($"Exception while sending connect-frame: {ex}");
            }
        };

        _webSocket.OnError += OnSocketError;
        _webSocket.OnMessage += OnMessageHandler;
        _webSocket.OnClose += OnSocketClose;
    }

    private void OnSocketClose(object sender, CloseEventArgs e)
    {
        _logger.LogInfoAsync($"Socket: disconnected (code={e.Code}, reason='{e.Reason}') — retrying in {_reconnectDelay / 1000}s");
        // Stop pings on a dead socket. A new timer starts after the next CONNECTED.
        _heartbeatTimer?.Dispose();
        ReconnectSocketAsync(); //fire-and-forget
    }

    private void OnSocketError(object sender, WebSocketSharp.ErrorEventArgs e)
    {
        try
        {
            _logger.LogInfoAsync("Socket: error — " + e.Message + "; " + e.Exception?.GetFullMessage());

            // Only re-dial when the error carries an exception.
            if (e.Exception is not null)
            {
                _logger.LogInfoAsync($"Socket: retrying in {_reconnectDelay / 1000}s after error");
                _heartbeatTimer?.Dispose();
                ReconnectSocketAsync(); //fire-and-forget
            }
        }
        catch (Exception)
        { }
    }

    // called on successful connect; subscribes to every STOMP event this client cares about
    private void OnConnectedMessage()
    {
        if (_socketParams is null)
            return;

        try
        {
            // all received messages will arrive under this destination
            var subscribeRequest = new Dictionary<string, string>
            {
                { "destination", "/user/queue/device" },
                { "deviceSerial", _socketParams.DeviceSerial },
                { "id", Interlocked.Increment(ref _subId).ToString() },
                { "ack", "client-individual" }
            };

            var subscribeFrame = BuildStompFrame("SUBSCRIBE", subscribeRequest);
            _logger.LogInfoAsync($"Sending subscribe-frame: {subscribeFrame}");
            _webSocket!.Send(subscribeFrame);
            _logger.LogInfoAsync("Socket: subscribed to /user/queue/device — admin events will now arrive");

            // auto-launch VPN if it's set to ON
            var vpnService = ServiceLocator.GetVpnService();
            if (vpnService.State == ConnectionState.Connected)
            {
                vpnService.CreateActiveSessionAsync() ; //fire-and-forget
            }

            // heartbeat every 10 s
            _heartbeatTimer?.Dispose();
            // The first ping fires 10 s after subscribing, then every 10 s. Any earlier timer is
            // disposed above so only one ping timer ever runs.
            _heartbeatTimer = new System.Threading.Timer(SendPing, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            _logger.LogErrorAsync($"Exception while sending subscribe-frame: {ex}");
        }
    }

    // Handles new messages
    private void OnMessageHandler(object sender, MessageEventArgs args)
    {
        if (!args.IsText)
            return;
         
        var message = args.Data;

        _logger.LogInfoAsync($"Socket message received: {message}");

        // A bare newline is the server's heart-beat. It carries no command and is dropped here.
        if (string.IsNullOrEmpty(message) || message == "\n")
            return;
        
        // Matched by command, as MESSAGE below, so a MESSAGE that mentions it (a DISCONNECTED status)
        // doesn't subscribe again. Each CONNECTED sends a new SUBSCRIBE with a new id and restarts the
        // ping timer.
        if (message.StartsWith("CONNECTED"))
        {
            _logger.LogInfoAsync("Socket: connected (STOMP CONNECTED)");
            OnConnectedMessage();
        }

        if (message.StartsWith("MESSAGE"))
        {
            var messageId = ExtractHeader(message, "message-id:");
            _logger.LogInfoAsync($"Processing MESSAGE with ID: {messageId}");

            // handle specific message types by substring matching
            if (message.Contains("SIGN_OUT"))
            {
                using var jsonSignOut = GetJsonFromMessage(message);
                if (jsonSignOut == null) return;

                var hasLimit = false;

                // Without a payload object nothing happens, and the client stays signed in.
                // hasLimit takes precedence over isAutoSignOut when both are present.
                if (jsonSignOut.RootElement.TryGetProperty("payload", out var payloadElement))
                {
                    if (payloadElement.TryGetProperty("hasLimit", out var hasLimitPayload))
                    {
                        hasLimit = hasLimitPayload.GetBoolean();
                    }
                    else if (payloadElement.TryGetProperty("isAutoSignOut", out var isAutoSignOut))
                    {
                        // the server may send `isAutoSignOut` instead of `hasLimit`
                        hasLimit = isAutoSignOut.GetBoolean();
                    }

                    OnSignOut(hasLimit); // pass to OnSignOut
                }
            }
            else if (message.Contains("USER_DELETE"))
            {
                _authService.SignOutSocketCallback(SignOutEvent.UserDeleted);
            }
            else if (message.Contains("DEVICE_DELETE"))
            {
                _authService.SignOutSocketCallback(SignOutEvent.DeviceDeleted);
            }
            else if (message.Contains("REMOVE_GATEWAY_ACCESS"))
            {
                using var jsonRemoveGateways = GetJsonFromMessage(message);
                if (jsonRemoveGateways == null) return;

                if (jsonRemoveGateways.RootElement.TryGetProperty("payload", out var payloadElement) && payloadElement.TryGetProperty("networkId", out var networkIdElement) && payloadElement.TryGetProperty("gatewayIds", out var gatewayIdsElement) && gatewayIdsElement.ValueKind == JsonValueKind.Array)
                {
                    var networkId = networkIdElement.GetString();
                    var gatewayIds = gatewayIdsElement.EnumerateArray().Select(element => element.GetString()).ToList();

                    RemoveNetworkEvent?.Invoke(this, new RemoveGatewayAccessEvent(networkId, gatewayIds));
                }
            }
            else if (message.Contains("GRANT_GATEWAY_ACCESS"))
            {
                GrantNetworkEvent.Invoke(this, EventArgs.Empty);
            }
            else if (message.Contains("REMOVE_NETWORK_ACCESS"))
            {
                using var jsonRemoveNetwork = GetJsonFromMessage(message);
                if (jsonRemoveNetwork == null) return;

                if (jsonRemoveNetwork.RootElement.TryGetProperty("payload", out var payloadElement) && payloadElement.TryGetProperty("networkIds", out var networkIdsElement) && networkIdsElement.ValueKind == JsonValueKind.Array)
                {
                    var networkIds = networkIdsElement.EnumerateArray().Select(element => element.GetString()).ToList();
                    RemoveNetworkEvent?.Invoke(this, new RemoveNetworkAccessEvent(networkIds));
                }

            }
            else if (message.Contains("GRANT_NETWORK_ACCESS"))
            {
                GrantNetworkEvent.Invoke(this, EventArgs.Empty);
            }
            else if (message.Contains("FIREWALL_ENABLE_DISABLE"))
            {
                HandleFirewallMessage(message);
            }
            else if (message.Contains("POSTURE_CHECK_PROFILE_CHANGE"))
            {
                _authService.DpcSocketCallback();
            }
            else if (message.Contains("USER_CONFIG_PROFILE_CHANGE"))
            {
                // the user's profile changed server-side — notify subscribers
                _logger.LogInfoAsync("[DIAG-SOCKET] USER_CONFIG_PROFILE_CHANGE received -> firing UserProfileChangedEvent");
                UserProfileChangedEvent.Invoke(this, EventArgs.Empty);
            }
            else if (message.Contains("SPLIT_TUNNELING_CHANGE"))
            {
                using var jsonSplitTunneling = GetJsonFromMessage(message);
                if (jsonSplitTunneling == null) return;

                if (jsonSplitTunneling.RootElement.TryGetProperty("payload", out var payloadElement) &&
                    payloadElement.TryGetProperty("networkId", out var networkIdElement) &&
                    payloadElement.TryGetProperty("enabled", out var enabledElement))
                {
                    var networkId = networkIdElement.GetString();
                    var enabled = enabledElement.GetBoolean();
                    // An empty or null networkId raises no event.
                    if (!string.IsNullOrEmpty(networkId))
                    {
                        VpnConfigChangedEvent.Invoke(this, new SplitTunnelingEventData(networkId, enabled));
                    }
                }
            }
            else if (message.Contains("PRIVATE_DNS_CHANGE"))
            {
                using var jsonPrivateDns = GetJsonFromMessage(message);
                if (jsonPrivateDns == null) return;

                if (jsonPrivateDns.RootElement.TryGetProperty("payload", out var payloadElement) &&
                    payloadElement.TryGetProperty("networkId", out var networkIdElement) &&
                    payloadElement.TryGetProperty("enabled", out var enabledElement))
                {
                    var networkId = networkIdElement.GetString();
                    string? regionId = null;
                    // regionId is optional and stays null when absent. networkId is passed on as
                    // read, even if empty.
                    if (payloadElement.TryGetProperty("regionId", out var regionIdElement))
                    {
                        regionId = regionIdElement.GetString();
                    }
                    var enabled = enabledElement.GetBoolean();
                    VpnConfigChangedEvent.Invoke(this, new PrivateDnsEventData(networkId, regionId, enabled));
                }
            }
            else if (message.Contains("NEW_VERSION"))
            {
                NewVersionEvent.Invoke(this, EventArgs.Empty);
            }
            else if (message.Contains("NETWORK_RENAME"))
            {
                GrantNetworkEvent.Invoke(this, EventArgs.Empty);
            }

            // Acknowledge the frame
            if (!string.IsNullOrEmpty(messageId) && _webSocket != null && _webSocket.ReadyState == WebSocketState.Open)
            {
                var ackRequest = new Dictionary<string, string> { { "id", messageId } };
                _webSocket?.Send(BuildStompFrame("ACK", ackRequest));
                _logger.LogInfoAsync("ACK frame sent to server.");
            }
        }
    }

    // extracts a STOMP header value (e.g. "message-id:") from a raw frame
    private string ExtractHeader(string message, string headerName)
    {
        // Returns the text after the header name on the first matching line. For example,
        // "message-id:42" gives "42". Returns "" when the header is missing.
        return message
            .Split('\n')
            .FirstOrDefault(l => l.StartsWith(headerName))
            ?.Replace(headerName, "").Trim() ?? string.Empty;
    }

    // notifies the auth service and disconnects
    private void OnSignOut(bool hasLimit)
    {
        // force sign-in when there's a limit
        _authService.SignOutSocketCallback(hasLimit
            ? SignOutEvent.SignOutWithLimit
            : SignOutEvent.SignOut);

        // The auth callback runs first, then the socket closes without scheduling a reconnect.
        Disconnect();
    }

    // keep-alive ping (sends a single newline frame)
    private void SendPing(object state)
    {
        try
        {
            if (_webSocket is { ReadyState: WebSocketState.Open })
            {
                // A lone newline is a STOMP heart-beat (EOL) and counts as traffic for the
                // server's 10 s expectation.
                _webSocket.Send("\n");
            }
        }
        catch (Exception ex)
        {
            _logger.LogErrorAsync("Ping failed: " + ex.Message);
        }
    }

    private void HandleFirewallMessage(string message)
    {
        using var json = GetJsonFromMessage(message);
        if (json == null) return;

        if (json.RootElement.TryGetProperty("payload", out var payloadElement) &&
            payloadElement.TryGetProperty("networkId", out var networkIdElement) &&
            payloadElement.TryGetProperty("enable", out var enableElement))
        {
            var enable = enableElement.GetBoolean();
            var networkId = networkIdElement.GetString();

            // An "enable" value that is not a JSON boolean makes GetBoolean throw, and no event is
            // raised.
            FirewallEvent?.Invoke(this, new(enable, networkId));
        }
    }

    private static JsonDocument? GetJsonFromMessage(string message)
    {
        // Normalize escaped quotes
        message = message.Replace("\\\"", "\"")
                         .TrimStart('"')
                         .TrimEnd('"');

        // Greedy match from the first { to the last }. Without Singleline, . does not cross
        // newlines, so the JSON must sit on one line.
        var jsonMatch = Regex.Match(message, @"\{.*\}");
        if (jsonMatch.Success)
        {
            var jsonPayload = jsonMatch.Value;
            try
            {
                return JsonDocument.Parse(jsonPayload);
            }
            catch (JsonException)
            {
                // Unparseable JSON yields null, and callers then drop the message.
                return null;
            }
        }
        else
        {
            return null;
        }
    }

    // builds a STOMP frame: command + headers + body + NULL
    private static string BuildStompFrame(string command, Dictionary<string, string> headers, string body = null)
    {
        var frame = new StringBuilder();
        frame.Append(command);

        foreach (var header in headers)
        {
            frame.Append($"\n{header.Key}:{header.Value}");
        }

        // The blank line ends the headers. STOMP needs it even when there is no body.
        frame.Append("\n\n");

        if (!string.IsNullOrEmpty(body))
        {
            frame.Append(body);
        }

        // The NUL byte terminates the STOMP frame. Without it the server keeps waiting for the
        // rest of the frame.
        frame.Append('\0');

        return frame.ToString();
    }
}
