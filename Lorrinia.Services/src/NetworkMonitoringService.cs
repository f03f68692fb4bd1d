/*
 * Tracks whether the machine can reach the internet, both by polling HTTPS probe URLs in a
 * background loop and by reacting to operating-system network-change notifications.
 * StartMonitoring subscribes to the NetworkChange events and runs a loop that calls
 * CheckInternetConnectionAsync with caching, raises InternetConnectionStateChanged only when the
 * shared _wasConnected flag flips, and backs off while offline. Interface changes reset the
 * backoff, raise NetworkPathChanged and, when no interface is available, schedule a short
 * confirmation that can mark the state offline without waiting for the loop. _stateLock guards
 * _wasConnected and the confirmation source shared by the loop, the event handlers and the
 * confirmation task.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using Lorrinia.Entities;
using Lorrinia.Entities.Services;
using Lorrinia.SharedResources;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.Services;

public class NetworkMonitoringService : INetworkMonitoringService
{
    /// <summary>
    /// Host names taken from _probeUrls in the constructor, for example "captive.apple.com".
    /// </summary>
    public IReadOnlyList<string> ProbeHosts => _probeHosts;

    #region Fields

    private string[] _probeHosts;
    private const int _probeTimeout = 5000;
    private bool _wasConnected;

    bool _lastCheckResult;
    DateTime _lastCheckTime;
    private const int _checkTimeout = 5000;
    /// <summary>
    /// Age limit in milliseconds for reusing _lastCheckResult when a caller passes useCache.
    /// </summary>
    private const int _cacheValidUntil = 2000;
    private const int _initialRetryDelay = 5000;

    private CancellationTokenSource? _monitoringCts;

    private CancellationTokenSource? _offlineConfirmCts;
    private const int _offlineConfirmDelay = 1000;

    #endregion

    #region Events

    public event EventHandler<bool>? InternetConnectionStateChanged;
    public event EventHandler? NetworkPathChanged;

    #endregion

    public NetworkMonitoringService()
    {
        // The static _probeUrls array is initialized before any instance constructor runs, so it
        // is ready here.
        _probeHosts = _probeUrls
            .Select(url => new Uri(url).Host)
            .ToArray();
        _wasConnected = true;
        _lastCheckTime = DateTime.MinValue;
    }

    /// <summary>
    /// Poll interval of the monitoring loop: each failed check doubles it up to the cap (5000,
    /// 10000, 20000, 40000, 60000), and a success or an interface change puts it back to 5000.
    /// </summary>
    private int _retryDelay = _initialRetryDelay;
    private const int _maxRetryDelay = 60000;
    private readonly object _stateLock = new object();

    #region Public

    public void StartMonitoring()
    {
        // Stopping first cancels any earlier loop and removes the handlers, so a repeated start
        // does not subscribe the static NetworkChange events twice; removing a handler that was
        // never added does nothing.
        StopMonitoring();
        _monitoringCts = new CancellationTokenSource();
        // The loop keeps its own token: a later start replaces the field, and the loop must still
        // see its own cancellation.
        var token = _monitoringCts.Token;
        
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        
        Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // With the cache on, a result from an interface event or another caller in the
                    // last 2000 ms is reused instead of probing again.
                    var isConnected = await CheckInternetConnectionAsync(true);
                    
                    // The event fires only when the state flips. Because _wasConnected starts
                    // true, the first successful check raises nothing. The flip is taken under the
                    // lock the offline confirmation uses, so only one of them raises it.
                    bool flipped;
                    lock (_stateLock)
                    {
                        flipped = isConnected != _wasConnected;
                        _wasConnected = isConnected;
                    }
                    if (flipped)
                        InternetConnectionStateChanged?.Invoke(this, isConnected);

                    _retryDelay = isConnected ? _initialRetryDelay : Math.Min(_retryDelay * 2, _maxRetryDelay);

                    // On stop the delay throws OperationCanceledException, which the surrounding
                    // catch swallows, ending the loop.
                    await Task.Delay(_retryDelay, token);
                }
            }
            catch { }
        }, token);
    }

    public void StopMonitoring()
    {
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        CancelOfflineConfirmation();
        _monitoringCts?.SafeCancel();
    }

    #endregion

    #region Network state events

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        HandleInterfaceStateChanged();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        HandleInterfaceStateChanged();
    }

    private void HandleInterfaceStateChanged()
    {
        // This restarts the backoff sequence from 5000 but does not shorten a delay the loop is
        // already waiting out.
        _retryDelay = _initialRetryDelay;

        NetworkPathChanged?.Invoke(this, EventArgs.Empty);

        // While an interface is still reported available, any pending offline confirmation is
        // called off; recovery itself is found by the loop's next check.
        if (NetworkInterface.GetIsNetworkAvailable())
        {
            CancelOfflineConfirmation();
            return;
        }

        ScheduleOfflineConfirmation();
    }

    private void ScheduleOfflineConfirmation()
    {
        CancellationToken token;
        lock (_stateLock)
        {
            // Only one confirmation is pending at a time, so a burst of events inside the window
            // schedules just one.
            if (_offlineConfirmCts != null)
                return;

            _offlineConfirmCts = new CancellationTokenSource();
            token = _offlineConfirmCts.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Waiting one second keeps a brief interface flap from being reported as offline;
                // CancelOfflineConfirmation cancels this token and the task ends with no change.
                await Task.Delay(_offlineConfirmDelay, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Clearing the field lets a later event schedule a new confirmation.
            lock (_stateLock) _offlineConfirmCts = null;

            if (NetworkInterface.GetIsNetworkAvailable())
                return;

            bool wasConnected;
            lock (_stateLock)
            {
                // Recording a fresh false result makes cached checks within the next 2000 ms
                // return offline without probing.
                _lastCheckResult = false;
                _lastCheckTime = DateTime.UtcNow;
                wasConnected = _wasConnected;
                _wasConnected = false;
            }

            // Same flip rule as the loop: the event is raised only if the state was connected
            // before.
            if (wasConnected)
                InternetConnectionStateChanged?.Invoke(this, false);
        });
    }

    private void CancelOfflineConfirmation()
    {
        CancellationTokenSource? cts;
        lock (_stateLock)
        {
            cts = _offlineConfirmCts;
            _offlineConfirmCts = null;
        }

        cts?.SafeCancel();
    }

    #endregion

    public async Task<bool> CheckInternetConnectionAsync(bool useCache = false)
    {
        if (useCache)
        {
            // _lastCheckTime starts at DateTime.MinValue, so the first cached call always sees a
            // huge elapsed time and probes.
            var elapsed = (DateTime.UtcNow - _lastCheckTime).TotalMilliseconds;
            if (elapsed < _cacheValidUntil)
                return _lastCheckResult;
        }

        // With no interface available the probes are skipped entirely.
        bool result = NetworkInterface.GetIsNetworkAvailable() && await CheckInternetAsync();

        _lastCheckResult = result;
        _lastCheckTime = DateTime.UtcNow;

        return result;
    }

    #region Private

    private async Task<bool> CheckInternetAsync()
    {
        try
        {
            // All probes run in parallel; the first success returns true, and a failed probe is
            // dropped while waiting continues, so false comes only after every probe has failed or
            // hit its 5000 ms timeout.
            var probes = _probeUrls.Select(url => ProbeUrlAsync(url, _probeTimeout)).ToList();
            while (probes.Count > 0)
            {
                var completed = await Task.WhenAny(probes);
                if (await completed) return true;
                probes.Remove(completed);
            }
        }
        catch { }
        
        return false;
    }

    private static async Task<bool> ProbeUrlAsync(string url, int timeout)
    {
        try
        {
            using var handler = new SocketsHttpHandler
            {
                ConnectCallback = ConnectToProbeHostAsync
            };
            using var httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout) };
            // Any response, whatever its status code, counts as reachable; only an exception such
            // as a timeout or a connect or TLS failure counts as a failure.
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Replaces the handler's default connect: up to three remembered addresses for the host are
    /// tried first, each limited to 1500 ms, and DNS is used only when all of them fail.
    /// </summary>
    private static async ValueTask<Stream> ConnectToProbeHostAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        var host = context.DnsEndPoint.Host;
        var port = context.DnsEndPoint.Port;

        foreach (var known in ProbeRouteGuard.KnownAddressesFor(host).Take(3))
        {
            if (!IPAddress.TryParse(known, out var knownAddress))
                continue;

            var attemptSocket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
                attempt.CancelAfter(_knownAddressConnectTimeout);
                await attemptSocket.ConnectAsync(new IPEndPoint(knownAddress, port), attempt.Token);
                return new NetworkStream(attemptSocket, ownsSocket: true);
            }
            catch when (!token.IsCancellationRequested)
            {
                attemptSocket.Dispose();
            }
            catch
            {
                attemptSocket.Dispose();
                throw;
            }
        }

        var addresses = await Dns.GetHostAddressesAsync(host, token);
        // Only the IPv4 results are remembered for later connects, though this connect attempt
        // uses every address DNS returned.
        ProbeRouteGuard.Remember(host, addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()));

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(addresses, port, token);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
    private const int _knownAddressConnectTimeout = 1500;

    private static readonly string[] _probeUrls =
    [
        "https://connectivitycheck.gstatic.com/generate_204",
        "https://captive.apple.com/hotspot-detect.html",
    ];

    #endregion
}
