/*
 * Keeps the VPN adapter's Windows DNS settings and the machine-wide DNS suffix search list in step
 * with the VPN connection state and the private-DNS setting. Each connection-state or setting
 * event cancels any evaluation still waiting and queues a new one behind _dnsTask, so evaluations
 * run one at a time in the order the events arrived. A connected evaluation does one of three
 * things: it applies the session's pushed DNS servers and search domains, it applies the fixed
 * _privateDNS address, or it hands the adapter back to DHCP. A disconnect resets the OpenVPN
 * adapter and restores the search list. Adapter changes run as netsh processes, and the search
 * list lives under Tcpip Parameters in HKLM, with its pre-VPN value kept in a separate HKLM backup
 * so it can be restored after a restart. Initialize subscribes to the events, and Release restores
 * the search list.
 */
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.Services
{
    public class VpnDnsService : IVpnDnsService, IReleasable
    {
        private IConfigurationService _configurationService;
        private IVpnService _vpnService;
        private ILogger _logger;

        /// <summary>
        /// Source of the token for the most recently queued evaluation. It is replaced on every
        /// event, and cancelling it makes a still-queued evaluation return without touching any
        /// setting.
        /// </summary>
        private CancellationTokenSource? _dnsCts;
        /// <summary>
        /// The latest evaluation. Each new one waits for it, so netsh and registry writes of two
        /// evaluations never interleave.
        /// </summary>
        private Task _dnsTask = Task.CompletedTask;

        // Central configuration
        private const string _tcpipParametersKeyPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        /// <summary>
        /// Durable backup of SearchList as it was before the first merge. Unlike
        /// _previousDnsSuffixSearchList, it survives process exit, so a later process can still
        /// restore the machine's own list.
        /// </summary>
        private const string _searchListBackupKeyPath = @"SOFTWARE\Lorrinia";
        private const string _searchListBackupValueName = "OriginalDnsSearchList";

        /// <summary>
        /// DNS server applied when UseVpnDns is on and the session pushes no private DNS.
        /// </summary>
        private const string _privateDNS = "8.8.8.8";

        /// <summary>
        /// In-memory copy of the pre-merge SearchList. ResetDnsSuffixSearchList falls back to it
        /// only when the registry backup cannot be read.
        /// </summary>
        private string? _previousDnsSuffixSearchList = null;

        public VpnDnsService(IConfigurationService configurationService, IVpnService vpnService, ILogger logger)
        {
            _configurationService = configurationService;
            _vpnService = vpnService;
            _logger = logger;
        }

        /* Initialize */

        public void Initialize()
        {
            // Both handlers only queue work, so no DNS or registry setting changes until one of
            // these events fires.
            _configurationService.PrivateDnsChanged += OnPrivateDnsChanged;
            _vpnService.ConnectionStateChanged += OnConnectionStateChanged;
        }

        public void Release()
        {
            // Dropping the in-memory copy first means the restore uses only the durable backup, and
            // leaves the list alone when there is none.
            _previousDnsSuffixSearchList = null;
            ResetDnsSuffixSearchList();
        }

        /* Events */

        private void OnConnectionStateChanged(object? sender, ConnectionState state)
        {
            // Cancelling the old source skips an evaluation still waiting for its turn. One that is
            // already running finishes before the next one starts.
            _dnsCts?.SafeCancel();
            // The token and the previous task are captured before _dnsTask is replaced, so the
            // closure waits on the evaluation that was current when this event arrived and not on
            // itself.
            _dnsCts = new CancellationTokenSource();
            var token = _dnsCts.Token;
            var previous = _dnsTask;

            _dnsTask = Task.Run(async () =>
            {
                // WhenAny waits without rethrowing a failure of the previous evaluation.
                await Task.WhenAny(previous);
                if (token.IsCancellationRequested)
                    return;

                // Log calls are discarded rather than awaited, so logging never delays the DNS
                // changes.
                _ = _logger.LogInfoAsync($"[DIAG-DNS] OnConnectionStateChanged ENTER state={state} protocol={_vpnService?.VpnProtocol} useVpnDns={_configurationService.UseVpnDns}");

                // On disconnect only the OpenVPN adapter is reset; any other state, such as one
                // between connecting and connected, matches neither branch and leaves everything
                // unchanged.
                if (state == ConnectionState.Disconnected)
                {
                    _ = _logger.LogInfoAsync("[DIAG-DNS] BRANCH: Disconnected -> ResetOpenVPNAdapterSettings + ResetDnsSuffixSearchList");
                    await ResetOpenVPNAdapterSettings();
                    ResetDnsSuffixSearchList();
                }
                else if (state == ConnectionState.Connected)
                {
                    var currentNetwork = _vpnService?.CurrentNetwork;
                    var activeDnsIps = currentNetwork?.ActiveDnsIps ?? new List<string>();
                    bool privateDnsActive = currentNetwork?.PrivateDnsActive == true;
                    var gateway = currentNetwork?.CurrentGateway;

                    _ = _logger.LogInfoAsync($"[DIAG-DNS] Connected snapshot: network={currentNetwork?.Name ?? "NULL"} netState={currentNetwork?.State} " +
                        $"gateway={gateway?.Id ?? "NULL"} gw.RegionId={gateway?.RegionId ?? "NULL"} gw.Region.Id={gateway?.Region?.Id ?? "NULL"} " +
                        $"PrivateDnsActive={privateDnsActive} ActiveDnsIps.Count={activeDnsIps.Count} ActiveDnsIps=[{string.Join(",", activeDnsIps)}]");

                    // Pushed private DNS wins only when addresses actually exist. For example,
                    // PrivateDnsActive true with an empty ActiveDnsIps falls to the else branch
                    // and is handled as if no private DNS were pushed.
                    if (privateDnsActive && activeDnsIps.Count > 0)
                    {
                        _ = _logger.LogInfoAsync("[DIAG-DNS] BRANCH: Connected + PrivateDnsActive -> AddVpnDnsSuffixToSearchList + SetVpnAdapterSettings(activeDnsIps)");
                        // Session pushes private DNS: user toggles must not bypass it
                        AddVpnDnsSuffixToSearchList();
                        await SetVpnAdapterSettings(activeDnsIps);
                    }
                    else
                    {
                        // No pushed private DNS: UseVpnDns chooses between 8.8.8.8 and the machine DNS
                        if (_configurationService.UseVpnDns)
                        {
                            _ = _logger.LogInfoAsync("[DIAG-DNS] BRANCH: Connected + UseVpnDns -> SetVpnAdapterSettings([8.8.8.8])");
                            await SetVpnAdapterSettings(new List<string> { _privateDNS });
                        }
                        else
                        {
                            _ = _logger.LogInfoAsync("[DIAG-DNS] BRANCH: Connected + no private DNS + no UseVpnDns -> ResetVpnAdapterSettings");
                            // Unlike the setting-change handler, this branch leaves the search
                            // list as it is and only resets the adapters.
                            await ResetVpnAdapterSettings();
                        }
                    }
                }
            });
        }

        private void OnPrivateDnsChanged(object? sender, bool state)
        {
            _dnsCts?.SafeCancel();
            _dnsCts = new CancellationTokenSource();
            var token = _dnsCts.Token;
            var previous = _dnsTask;

            _dnsTask = Task.Run(async () =>
            {
                await Task.WhenAny(previous);
                if (token.IsCancellationRequested)
                    return;

                // Only re-evaluate DNS while connected, so disconnected state is not altered
                if (_vpnService.State != ConnectionState.Connected)
                    return;

                var currentNetwork = _vpnService.CurrentNetwork;
                var activeDnsIps = currentNetwork?.ActiveDnsIps ?? new List<string>();
                _ = _logger.LogInfoAsync($"[DIAG-DNS] OnPrivateDnsChanged state={state} ActiveDnsIps=[{string.Join(",", activeDnsIps)}] " +
                    $"ActiveSearchDomains=[{string.Join(",", currentNetwork?.ActiveSearchDomains ?? new List<string>())}]");

                // Same precedence rule as on connect: pushed servers override the setting,
                // whichever way it was toggled.
                if (currentNetwork?.PrivateDnsActive == true && activeDnsIps.Count > 0)
                {
                    // Session still pushes private DNS: the setting cannot change it, re-assert
                    _ = _logger.LogInfoAsync($"[DIAG-DNS] OnPrivateDnsChanged: session uses private DNS — 'Use VPN Interface DNS'={state} does not apply; re-asserting private DNS");
                    AddVpnDnsSuffixToSearchList();
                    await SetVpnAdapterSettings(activeDnsIps);
                }
                else if (state)
                {
                    // The search list is left unchanged here; only the adapter's servers are
                    // replaced.
                    await SetVpnAdapterSettings(new List<string> { _privateDNS });
                }
                else
                {
                    // Turning the setting off also restores the search list, because suffixes
                    // merged earlier under pushed DNS must not remain once private DNS stops
                    // applying.
                    ResetDnsSuffixSearchList();
                    await ResetVpnAdapterSettings();
                }
            });
        }

        /* Operations */

        private async Task SetVpnAdapterSettings(List<string> dnsList)
        {
            var protocol = _vpnService.VpnProtocol;
            // Without ignoreStatus the lookup can return null, for example when the adapter is not
            // Up, and then no setting is applied at all.
            NetworkInterface? adapter = protocol.FindVpnAdapter();
            _ = _logger.LogInfoAsync($"[DIAG-DNS] SetVpnAdapterSettings protocol={protocol} adapter={(adapter == null ? "NULL (not found / not Up)" : adapter.Name)} dnsList=[{string.Join(",", dnsList)}]");
            if (adapter != null)
            {
                // Windows prefers interfaces with lower metrics, so a low fixed metric makes the
                // VPN adapter's DNS servers take precedence.
                await SetAdapterMetric(adapter, 4);
                // Clearing first keeps servers from an earlier evaluation from lingering behind
                // the new list.
                await DeleteAdapterDnsServers(adapter);

                for (int index = 1; index < dnsList.Count + 1; index++)
                    await SetAdapterDns(adapter, dnsList[index - 1], index);
            }
        }

        private async Task ResetVpnAdapterSettings()
        {
            // The OpenVPN reset runs for every protocol, and for WireGuard it runs after the
            // WireGuard adapter has been reset.
            if (_vpnService.VpnProtocol == VpnProtocol.WireGuard)
                await ResetWireGuardAdapterSettings();

            await ResetOpenVPNAdapterSettings();
        }

        private async Task ResetOpenVPNAdapterSettings()
        {
            // ignoreStatus finds the adapter even when it is down, so a disconnected tunnel can
            // still be reset.
            var openVpnAdapter = VpnProtocol.OpenVpn.FindVpnAdapter(ignoreStatus: true);
            if (openVpnAdapter != null)
            {
                await ResetAdapterDns(openVpnAdapter);
                // OpenVPN gets its automatic metric back, while WireGuard below is set to a fixed
                // value.
                await SetAdapterMetric(openVpnAdapter, "automatic");
            }
        }

        private async Task ResetWireGuardAdapterSettings()
        {
            var wireguardAdapter = VpnProtocol.WireGuard.FindVpnAdapter(ignoreStatus: true);
            if (wireguardAdapter != null)
            {
                await ResetAdapterDns(wireguardAdapter);
                await SetAdapterMetric(wireguardAdapter, "5");
            }
        }

        /// <summary>
        /// Example: with the backup "corp.lan,home.lan", that string is written back to SearchList,
        /// the backup is deleted and the memory copy cleared, so a second call finds neither and
        /// returns without writing.
        /// </summary>
        private void ResetDnsSuffixSearchList()
        {
            try
            {
                // Prefer the startup backup: a prior process may already have
                // written the suffixes, making the live value an unsafe fallback.
                var value = ReadOriginalSearchListBackup() ?? _previousDnsSuffixSearchList;
                // Without either copy no suffixes were merged, so the machine's list is left as is.
                if (value == null)
                    return;

                // Restores the full original string rather than removing the VPN suffixes, which
                // also drops any entries added while connected.
                RegistryUtility.WriteRegistryValue(_tcpipParametersKeyPath, "SearchList", value, Microsoft.Win32.RegistryHive.LocalMachine);
                // Removing the backup after the restore lets the next merge capture a fresh
                // original instead of reusing a stale one.
                ClearOriginalSearchListBackup();
                _previousDnsSuffixSearchList = null;
                _ = _logger.LogInfoAsync($"[DIAG-DNS] SearchList restored to '{value}'");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a disconnect continues even if the registry cannot
                // be written.
                _ = _logger.LogErrorAsync("[DIAG-DNS] Failed to reset SearchList: " + ex.GetFullMessage());
            }
        }

        private void AddVpnDnsSuffixToSearchList()
        {
            try
            {
                var suffixes = _vpnService?.CurrentNetwork?.ActiveSearchDomains ?? new List<string>();
                // With no session domains there is nothing to merge, and no backup is created.
                if (suffixes.Count == 0)
                {
                    _ = _logger.LogInfoAsync("[DIAG-DNS] No configured search domains — leaving SearchList untouched.");
                    return;
                }

                // Capture the pre-existing value exactly once. The first
                // snapshot after a crash may already contain our suffixes, so
                // it is persisted to the durable HKLM backup.
                var existing = ReadOriginalSearchListBackup();
                if (existing == null)
                {
                    // A missing SearchList is stored as an empty string, so a later restore writes
                    // an empty list rather than skipping the restore.
                    existing = RegistryUtility.GetRegistryValue(@"HKEY_LOCAL_MACHINE\" + _tcpipParametersKeyPath, "SearchList") as string ?? string.Empty;
                    WriteOriginalSearchListBackup(existing);
                }
                _previousDnsSuffixSearchList = existing;

                // Session suffixes lead the list so corporate zones are
                // searched before the machine's own domain suffix.
                var merged = new List<string>();
                // Duplicates are compared case-insensitively, and the first spelling wins.
                // Example: session ["Corp.lan"] with existing "corp.lan, home.lan" gives
                // "Corp.lan,home.lan".
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var suffix in suffixes)
                    if (seen.Add(suffix)) merged.Add(suffix);

                // Entries are comma-separated. Blank and whitespace-only entries are dropped and
                // the rest are trimmed before merging.
                foreach (var token in existing.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = token.Trim();
                    if (trimmed.Length > 0 && seen.Add(trimmed)) merged.Add(trimmed);
                }

                var value = string.Join(",", merged);
                _ = _logger.LogInfoAsync($"Configuring DNS suffixes: {value} " +
                    $"(configured=[{string.Join(",", suffixes)}] preserved=['{existing}'])");
                // The merge is always rebuilt from the original value, so repeated calls do not
                // pile up duplicates.
                RegistryUtility.WriteRegistryValue(_tcpipParametersKeyPath, "SearchList", value, Microsoft.Win32.RegistryHive.LocalMachine);
            }
            catch (Exception ex)
            {
                _ = _logger.LogErrorAsync("[DIAG-DNS] Failed to configure SearchList: " + ex.GetFullMessage());
            }
        }

        private string? ReadOriginalSearchListBackup()
        {
            // Returns null when the value is absent or not a string, which the callers treat as
            // "no merge pending".
            return RegistryUtility.GetRegistryValue(@"HKEY_LOCAL_MACHINE\" + _searchListBackupKeyPath, _searchListBackupValueName) as string;
        }

        private void WriteOriginalSearchListBackup(string value)
        {
            RegistryUtility.WriteRegistryValue(_searchListBackupKeyPath, _searchListBackupValueName, value, Microsoft.Win32.RegistryHive.LocalMachine);
        }

        private void ClearOriginalSearchListBackup()
        {
            try
            {
                // Failures are ignored here, so a restore that has already written SearchList
                // still clears the memory copy and logs success.
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
                using var key = baseKey.OpenSubKey(_searchListBackupKeyPath, writable: true);
                key?.DeleteValue(_searchListBackupValueName, throwOnMissingValue: false);
            }
            catch (Exception) { }
        }

        /* netsh Operations */

        private async Task SetAdapterMetric(NetworkInterface adapter, object metric)
        {
            // metric is formatted straight into the command, so both a number and "automatic" are
            // accepted.
            await ExecuteNetshCommandAsync($"interface ipv4 set interface \"{adapter.Name}\" metric={metric}");
        }

        private async Task SetAdapterDns(NetworkInterface adapter, string dns, int index)
        {
            // Invalid entries are logged and skipped, so only parsed IP text reaches the netsh
            // arguments.
            if (!IPAddress.TryParse(dns, out _))
            {
                await _logger.LogErrorAsync($"Skipping invalid DNS server address: {dns}");
                return;
            }

            await ExecuteNetshCommandAsync(index == 1
                ? $"interface ipv4 set dnsservers \"{adapter.Name}\" static {dns} primary"
                : $"interface ipv4 add dnsservers \"{adapter.Name}\" {dns} index={index}");
        }

        private async Task DeleteAdapterDnsServers(NetworkInterface adapter)
        {
            await ExecuteNetshCommandAsync($"interface ipv4 delete dnsservers \"{adapter.Name}\" all");
        }

        private async Task ResetAdapterDns(NetworkInterface adapter)
        {
            await ExecuteNetshCommandAsync($"interface ipv4 set dnsservers \"{adapter.Name}\" dhcp");
        }

        /// <summary>
        /// A non-zero netsh exit code is only logged, and any exception is caught and logged, so
        /// callers always move on to their next step.
        /// </summary>
        private async Task ExecuteNetshCommandAsync(string arguments)
        {
            try
            {
                var processInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = new Process { StartInfo = processInfo };
                process.Start();

                // Both streams are read to the end before waiting for exit, so the logged output
                // is complete.
                string output = await process.StandardOutput.ReadToEndAsync();
                string error = await process.StandardError.ReadToEndAsync();

                await process.WaitForExitAsync();

                await _logger.LogInfoAsync($"Executed: netsh {arguments} | ExitCode: {process.ExitCode}. Error: {error.Trim()} Output: {output.Trim()}");
            }
            catch (Exception ex)
            {
                await _logger.LogErrorAsync($"Exception while executing netsh {arguments} | {ex.Message}");
            }
        }
    }
}
