using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Lorrinia.Infrastructure.Utilities
{
  /// <summary>
  /// Pins the connectivity-probe hosts to the PHYSICAL gateway with host routes, so they
  /// stay reachable while a full-tunnel VPN is up.
  /// </summary>
  public static class ProbeRouteGuard
  {
    private const int _maxAddressesPerHost = 48;
    private static readonly object _lock = new();
    /// <summary>
    /// _opGate serializes install and remove so their route commands never interleave. _lock guards
    /// the collections and is never held across an await.
    /// </summary>
    private static readonly SemaphoreSlim _opGate = new(1, 1);
    /// <summary>
    /// Holds the addresses this process added a route for. RemoveAllAsync deletes exactly these.
    /// </summary>
    private static readonly HashSet<string> _installed = [];
    private static readonly HashSet<string> _knownIps = [];
    private static readonly Dictionary<string, List<string>> _knownByHost = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ADDITIVE host pins for the probe hosts: each resolved or remembered address gets
    /// a /32 route THROUGH THE CURRENT DEFAULT GATEWAY via its interface, which wins over
    /// the tunnel's broader routes by longest-prefix match. Existing pins are never
    /// removed or changed here.
    /// </summary>
    public static async Task InstallAsync(IEnumerable<string> probeHosts, Action<string>? log = null)
    {
      await _opGate.WaitAsync();
      try { await InstallCoreAsync(probeHosts, log); }
      finally { _opGate.Release(); }
    }

    public static async Task RemoveAllAsync(Action<string>? log = null)
    {
      await _opGate.WaitAsync();
      try { await RemoveAllCoreAsync(log); }
      finally { _opGate.Release(); }
    }

    /// <summary>Addresses remembered from DNS resolution (IPv4 only).</summary>
    public static IReadOnlyCollection<string> KnownProbeIps
    {
      get { lock (_lock) return _knownIps.ToArray(); }
    }

    public static IReadOnlyList<string> KnownAddressesFor(string host)
    {
      lock (_lock) return _knownByHost.TryGetValue(host, out var ips) ? ips.ToArray() : [];
    }

    public static void Remember(string host, IEnumerable<string> addresses)
    {
      lock (_lock)
      {
        if (!_knownByHost.TryGetValue(host, out var list))
          _knownByHost[host] = list = [];

        foreach (var ip in addresses)
        {
          _knownIps.Add(ip);
          // Moving the address to the front keeps the list most-recent-first and collapses
          // duplicates.
          list.Remove(ip);
          list.Insert(0, ip);
        }

        // Only the 48 newest addresses per host are kept. _knownIps is never trimmed.
        if (list.Count > _maxAddressesPerHost)
          list.RemoveRange(_maxAddressesPerHost, list.Count - _maxAddressesPerHost);
      }
    }

    /// <summary>
    /// Resolves the hosts and remembers their IPv4 addresses without installing any route.
    /// </summary>
    public static async Task LearnAddressesAsync(IEnumerable<string> probeHosts)
    {
      var ips = await ResolveAsync(probeHosts);
      lock (_lock)
      {
        foreach (var ip in ips)
          _knownIps.Add(ip);
      }
    }
    private static async Task InstallCoreAsync(IEnumerable<string> probeHosts, Action<string>? log)
    {
      var defaultRoute = NetworkInterfaceUtility.GetDefaultInterfaceProperties();
      // Without a gateway nothing is pinned and _installed stays as it was.
      if (defaultRoute == null || string.IsNullOrWhiteSpace(defaultRoute.Value.InterfaceGateway))
      {
        log?.Invoke("[PROBE-ROUTE] no physical default gateway — cannot pin probe routes");
        return;
      }

      var via = defaultRoute.Value.InterfaceGateway;
      var ifIndex = defaultRoute.Value.InterfaceIndex;

      var hosts = probeHosts.ToList();
      // Additive only: resolve fresh + remembered addresses, pin the UNION, remove NOTHING.
      var fresh = await ResolveAsync(hosts);

      // Fresh results plus the three most recent remembered addresses per host. A recently used
      // address stays pinned even if this lookup fails or returns others.
      var wanted = fresh.Concat(hosts.SelectMany(h => KnownAddressesFor(h).Take(3))).Distinct().ToList();
      foreach (var ip in wanted)
      {
        bool newlyAdded;
        lock (_lock)
        {
          _knownIps.Add(ip);
          // The address is marked installed before the command runs and unmarked if it fails. This
          // is consistent only because _opGate admits one operation at a time.
          newlyAdded = _installed.Add(ip);
        }

        // Only addresses not pinned yet get a route; existing pins are left untouched.
        if (newlyAdded && !await RunRouteAsync($"add {ip} mask 255.255.255.255 {via} metric 1 if {ifIndex}", log))
        {
          lock (_lock) { _installed.Remove(ip); }
        }
      }

      lock (_lock)
        log?.Invoke($"[PROBE-ROUTE] pinned {_installed.Count} probe address(es) to the physical gateway {via}");
    }

    private static async Task RemoveAllCoreAsync(Action<string>? log)
    {
      string[] snapshot;
      lock (_lock)
      {
        // Snapshot and clear happen under the lock; deletes run outside it. A failed delete is
        // only logged, not retried, and the address is no longer tracked.
        snapshot = [.. _installed];
        _installed.Clear();
        // Known addresses are deliberately kept for later installs.
      }

      if (snapshot.Length == 0)
      {
        return;
      }

      foreach (var ip in snapshot)
      {
        await RunRouteAsync($"delete {ip}", log);
      }

      log?.Invoke($"[PROBE-ROUTE] removed {snapshot.Length} probe route(s)");
    }

    /// <summary>Resolve hosts via DNS (IPv4 only) and remember the results. Failed
    /// hosts are skipped.</summary>
    private static async Task<IReadOnlyCollection<string>> ResolveAsync(IEnumerable<string> hosts)
    {
      var ips = new HashSet<string>();
      foreach (var host in hosts)
      {
        if (string.IsNullOrWhiteSpace(host))
          continue;
        try
        {
          // IPv6 results are dropped; only IPv4 /32 routes are installed.
          var resolved = (await Dns.GetHostAddressesAsync(host))
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.ToString()).ToList();
          foreach (var a in resolved) ips.Add(a);
          // Called even when nothing resolved, which leaves an empty entry for the host.
          Remember(host, resolved);
        }
        catch { /* resolution failed — host skipped */ }
      }

      return ips;
    }

    private static async Task<bool> RunRouteAsync(string arguments, Action<string>? log)
    {
      try
      {
        var psi = new ProcessStartInfo { FileName = "route", Arguments = arguments, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var process = new Process { StartInfo = psi };
        process.Start();
        var output = await process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // A nonzero exit counts as failure, and both output streams are logged.
        if (process.ExitCode != 0)
        {
          log?.Invoke($"[PROBE-ROUTE] route {arguments} failed ({process.ExitCode}): {error.Trim()} {output.Trim()}");
          return false;
        }

        return true;
      }
      catch (Exception ex)
      {
        // Failure to start the process, for example with no route executable, is logged and
        // returned as false.
        log?.Invoke($"[PROBE-ROUTE] route {arguments} threw: {ex.Message}");
        return false;
      }
    }
  }
}
