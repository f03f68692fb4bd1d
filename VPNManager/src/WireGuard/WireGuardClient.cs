/*
 * Runs a WireGuard tunnel installed as a Windows service and reports its lifecycle through the
 * State property. Connect copies native libraries, installs the service for the config file, then
 * starts TailTransferAsync in the background. That loop waits for the adapter and decides the
 * tunnel is up either by three successful pings to the configured private address or, without one,
 * by nonzero received and sent byte counts across all peers. MonitorServiceAsync then polls the
 * service and pings to detect loss, calling RemoveService or setting DISCONNECTED when a check
 * fails. Disconnect sets DISCONNECTING before removing the service, and the token given to Connect
 * stops the loops at their next check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using VPNManager.Common;
using VPNManager.Common.TapHelpers;
using VPNManager.Common.Utils;
using VPNManager.OpenVpn.Exceptions;
using VPNManager.WireGuard.Tunnel;
using VPNManager.WireGuard.Tunnel.Driver;

namespace VPNManager.WireGuard;

public class WireGuardClient : VpnClient<WireGuardConfig>
{
    /// <summary>
    /// Static, so every WireGuardClient in the process shares this lock for its state changes.
    /// </summary>
    static object _lock = new object();

    private string _dllPath;
    private string _applicationName;
    private WireGuardConfig _config;
    /// <summary>
    /// Connect proceeds only while the state is DISCONNECTED.
    /// </summary>
    private VpnState _state = VpnState.DISCONNECTED;
    
    /// <summary>
    /// Set by TailTransferAsync once Service.GetAdapter succeeds. It is reset to null when reading
    /// the configuration throws, so the next loop round looks the adapter up again.
    /// </summary>
    public Adapter? Adapter;

    public override VpnState State
    {
        get
        {
            return _state;
        }

        set
        {
            // While disconnecting, any active state is dropped so the background loops cannot turn
            // a teardown back into CONNECTING or CONNECTED. The event fires only on a real change.
            // The check and the change are made under the lock, so a loop's CONNECTED can't slip
            // in after a DISCONNECTING set on another thread.
            bool changed;
            lock (_lock)
            {
                if (_state == VpnState.DISCONNECTING && value.IsActive())
                {
                    return;
                }

                changed = _state != value;
                _state = value;
            }

            if (changed)
            {
                StateReceived?.Invoke(this, value);
            }
        }
    }

    public override event EventHandler<VpnState>? StateReceived;

    public override event EventHandler<SocketErrorEventArgs>? ErrorOccured;

    public override event EventHandler<BytesResponseEventArgs>? BytesReceived;

    /// <summary>
    /// Milliseconds. It serves as the ping timeout, the retry delay and the poll period, and
    /// MonitorServiceAsync doubles it.
    /// </summary>
    int _stateCheckDelay = 1000;

    //Control init with WireGuardConfig
    public WireGuardClient(WireGuardConfig config, string applicationName, string dllPath, ILogger? logger = null)
    {
        _dllPath = dllPath;

        _config = config;
        _applicationName = applicationName;
        Service.LongName = applicationName;
        Service.Description = $"{applicationName} Wireguard Tunnel";
        _logger = logger;
        // The tag is the config file name without its extension, e.g. "C:\cfg\office.conf" gives
        // "office", the same tunnel name MonitorServiceAsync uses to build the service name.
        AdapterController.SetWireguardAdapterTag($"{Path.GetFileNameWithoutExtension(_config.ConfigFilePath)}");
    }

    public override void Connect(WireGuardConfig config, CancellationToken? cancellationToken)
    {
        if (cancellationToken is null)
        {
            throw new InvalidOperationException("CancellationToken is required for WireGuard connection!");
        }

        // Any other state, DISCONNECTING included, only re-announces the current state, so a
        // second Connect can't install a second service.
        if (State != VpnState.DISCONNECTED)
        {
            StateReceived?.Invoke(this, State);
            return;
        }

        // A copy failure is thrown to the caller, unlike failures inside the try below, which are
        // only logged and return the state to DISCONNECTED.
        if (!PrepareDlls())
        {
            State = VpnState.DISCONNECTED;
            throw new Exception("Failed to prepare Dlls");
        }

        try
        {
            State = VpnState.CONNECTING;
            Service.Add(config.ConfigFilePath, true);
            // Replaced only after Service.Add succeeds, so a failed Add leaves the previous config
            // in place for Disconnect and RemoveService.
            _config = config;
            CancellationToken token = (CancellationToken)cancellationToken;
            if (!token.IsCancellationRequested)
            {
                // Not awaited, so Connect returns while the state is still CONNECTING, and later
                // changes arrive only through StateReceived.
                Task.Run(async () => await TailTransferAsync(token, _config.PrivateIp), token);
            }
        }
        catch (Exception e)
        {
            Log($"Exception occured while connecting WireGuard: {e}");
            State = VpnState.DISCONNECTED;
        }
    }

    public override void Disconnect()
    {
        // When IsActive is false for the current state, listeners just receive that state again
        // and nothing is torn down.
        if (!State.IsActive())
        {
            StateReceived?.Invoke(this, State);
            return;
        }

        // This must come before RemoveService. The setter's guard depends on it to reject the
        // background loops' active states until RemoveService sets DISCONNECTED.
        State = VpnState.DISCONNECTING;
        RemoveService();
        try
        {
            // Errors are swallowed, so a missing or locked config file doesn't make Disconnect
            // throw.
            File.Delete(_config.ConfigFilePath);
        }
        catch { }
    }

    public override void RequestState()
    {
        StateReceived?.Invoke(this, State);
    }

    public static bool ArgsCheck(string[] args)
    {
        // Needs exactly three arguments with "/service" first. Only args[1] is passed to
        // Service.Run, and true is returned after it returns.
        if (args.Length == 3 && args[0] == "/service")
        {
            Service.Run(args[1]);
            return true;
        }

        return false;
    }

    private void RemoveService()
    {
        // Up to three removal attempts, each failure followed by a 1.5 s wait. For example, two
        // failures and then a success take about 3 s and leave shouldKill false.
        int retries = 3;
        bool shouldKill = false;
        while (retries-- > 0)
        {
            try
            {
                Service.Remove(_config.ConfigFilePath ?? "", true);
                State = VpnState.DISCONNECTED;
                shouldKill = false;
            }
            catch
            {
                shouldKill = true; // If Service.Remove fails, we'll try to kill the process
                Thread.Sleep(1500);
                continue;
            }

            break;
        }

        // After three failures, every other process with this process's name is killed. The state
        // becomes DISCONNECTED only if enumerating the processes didn't throw.
        if (shouldKill)
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName).Where(p => p.Id != currentProcess.Id))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                        // Prevent crash if process is already dead
                    }
                }

                State = VpnState.DISCONNECTED;
            }
            catch
            {
                // Prevent crash if admin rights are not available
            }
        }
    }

    private async Task TailTransferAsync(CancellationToken token, string? privateIp)
    {
        while (!token.IsCancellationRequested)
        {
            // Reports CONNECTING and makes up to five lookups one delay apart, about 5 s at the
            // default delay.
            if (Adapter is null)
            {
                State = VpnState.CONNECTING;
                int retries = 5;

                while (!token.IsCancellationRequested && (retries-- > 0))
                {
                    try
                    {
                        Adapter = Service.GetAdapter(_config.ConfigFilePath);
                        break;
                    }
                    catch
                    {
                        try
                        {
                            await Task.Delay(_stateCheckDelay, token);
                        }
                        catch (TaskCanceledException)
                        {
                            break;
                        }
                    }
                }
            }

            // Reached when every lookup failed or cancellation cut the retries short. In both
            // cases the service is removed and the loop ends.
            if (Adapter is null)
            {
                Log("WireGuard adapter not found! Terminating Service...");

                RemoveService();

                break;
            }

            try
            {
                // A throw here lands in the final catch, which clears Adapter so the next round
                // repeats the lookup.
                Adapter.Interface info = Adapter.GetConfiguration();

                if (privateIp is not null)
                {
                    // A ping check already spends several delays, so a failed check continues at
                    // once without the extra wait below.
                    if (await PingEndpointAsync(token, privateIp))
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        Log($"Successful PING to {privateIp}. VPN is Connected. Monitoring...");
                        State = VpnState.CONNECTED;
                        // Not awaited. The monitor keeps the peer array from this snapshot and
                        // never refreshes it.
                        Task.Run(async () => await MonitorServiceAsync(token, info.Peers));

                        break;
                    }

                    continue;
                }
                else
                {
                    ulong rxBytes = 0;
                    ulong txBytes = 0;
                    foreach (Adapter.Peer peer in info.Peers)
                    {
                        rxBytes += peer.RxBytes;
                        txBytes += peer.TxBytes;
                    }

                    // Both directions are required. For example, rx 0 and tx 148 (sent, nothing
                    // back) keeps the loop waiting.
                    if (rxBytes > 0 && txBytes > 0 && !token.IsCancellationRequested)
                    {
                        Log($"Detected network traffic via WireGuard interface. VPN is Connected. Monitoring...");
                        State = VpnState.CONNECTED;
                        Task.Run(async () => await MonitorServiceAsync(token, info.Peers));
                        break;
                    }
                }
                // Proceed with delay only after checks
                try
                {
                    await Task.Delay(_stateCheckDelay, token);
                    continue;
                }
                catch (TaskCanceledException)
                {
                    break; // Exit loop on cancellation
                }
            }
            catch (Exception e)
            {
                Adapter = null;
            }
        }
    }

    private async Task<bool> PingEndpointAsync(CancellationToken token, string privateIp)
    {
        using var Pinger = new Ping();
        try
        {
            int successCount = 0;
            int failCount = 0;

            // Stops at three successes, three failures or five attempts. For example, S,F,S,F,S
            // returns true after five attempts, and F,F,F returns false after three.
            for (int i = 0; i < 5 && successCount < 3 && failCount < 3; i++)
            {
                try
                {
                    // The timeout is _stateCheckDelay and the token isn't passed, so a pending
                    // ping is not cut short by cancellation.
                    var reply = await Pinger.SendPingAsync(privateIp, _stateCheckDelay);
                    if (reply.Status == IPStatus.Success) { successCount++; } else { failCount++; }
                }
                catch { failCount++; }
                // The wait also runs after the attempt that reaches three successes, because the
                // loop condition is checked only afterwards. Cancellation during it throws
                // TaskCanceledException to the caller.
                if (i < 4)
                {
                    await Task.Delay(_stateCheckDelay, token); // Only delay between attempts
                }
            }
            if (successCount >= 3)
            {
                return true;
            }

            return false;
        }
        finally
        {
            if (Pinger is not null)
            {
                Pinger.Dispose();
            }
        }
    }

    private async Task MonitorServiceAsync(CancellationToken token, Adapter.Peer[] peers)
    {
        // The service is looked up as "WireGuardTunnel: " plus this name, e.g. "WireGuardTunnel:
        // office".
        string tunnelName = Path.GetFileNameWithoutExtension(_config.ConfigFilePath);
        int iteration = 0;
        while (!token.IsCancellationRequested)
        {
            string serviceName = $"WireGuardTunnel: {tunnelName}";

            if (token.IsCancellationRequested)
            {
                break;
            }
            // The service manager is opened again each round and closed in the finally below,
            // including rounds that end with continue.
            var scmHandle = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);

            if (scmHandle != IntPtr.Zero)
            {
                try
                {
                    var serviceHandle = Win32.OpenService(scmHandle, serviceName, Win32.ServiceAccessRights.AllAccess);

                    // A missing service, like a stopped one, ends monitoring through the
                    // InvalidOperationException catch. That catch only sets DISCONNECTED and does
                    // not remove the service.
                    if (serviceHandle == IntPtr.Zero)
                    {
                        throw new InvalidOperationException();
                    }

                    try
                    {
                        var status = new Win32.ServiceStatus();
                        Win32.QueryServiceStatus(serviceHandle, status);

                        if (status.dwCurrentState != Win32.ServiceState.Running)
                        {
                            throw new InvalidOperationException("Service is not running!");
                        }

                        // Without PrivateIp, each round only checks that the service is running
                        // and then waits two delays.
                        if (_config.PrivateIp is not null)
                        {
                            await Task.Delay(_stateCheckDelay, token);

                            if (!NetworkInterface.GetIsNetworkAvailable())
                            {
                                // Leaving the try here still runs both finally blocks, so both
                                // handles are closed before the next round opens them again.
                                continue; // Try again
                            }

                            if (!await PingEndpointAsync(token, _config.PrivateIp))
                            {
                                throw new TimeoutException($"3 or more PING attempts to {_config.PrivateIp} failed!");
                            }

                            // Peers are pinged on every sixth round that passes the private-IP
                            // ping. The counter runs 0 to 4 with continue, reaches 5 and falls
                            // through, then resets.
                            if (iteration++ < 5)
                            {
                                continue;
                            }
                            iteration = 0;

                            bool anyPeerPingSuccessful = false;

                            foreach (Adapter.Peer peer in peers)
                            {
                                // Each peer's endpoint address is pinged in turn, and one
                                // reachable peer is enough.
                                string peerAddr = peer.Endpoint.Address.ToString();

                                if (await PingEndpointAsync(token, peerAddr))
                                {
                                    anyPeerPingSuccessful = true;
                                    break;
                                }
                                else
                                {
                                    Log($"3 or more PING attempts failed for {peerAddr}");
                                }
                            }

                            if (!anyPeerPingSuccessful)
                            {
                                throw new TimeoutException("3 or more PING attempts failed for each Peer!");
                            }
                        }
                    }
                    finally
                    {
                        // Now close the service handle
                        Win32.CloseServiceHandle(serviceHandle);
                    }

                    // A healthy round waits two delays, 2 s at the default, before the next check.
                    await Task.Delay(_stateCheckDelay * 2, token);
                }
                catch (TimeoutException e)
                {
                    Log($"Exception caught: {e.Message}");
                    // A failed ping check removes the service, and RemoveService sets DISCONNECTED
                    // when removal succeeds.
                    RemoveService();
                    break;
                }
                catch (InvalidOperationException e)
                {
                    Log($"Exception caught: {e.Message}");
                    State = VpnState.DISCONNECTED;
                    break;
                }
                catch (TaskCanceledException)
                {
                    // Raised by the delays here or inside PingEndpointAsync once the token is
                    // cancelled.
                    break;
                }
                catch (Exception e)
                {
                    // Any other failure is logged and the round is repeated after the usual wait.
                    Log($"Exception caught: {e.Message}");
                    await Task.Delay(_stateCheckDelay * 2, token);
                }
                finally
                {
                    Win32.CloseServiceHandle(scmHandle);
                }
            }
            else
            {
                // The service manager could not be opened; wait a round before trying again.
                await Task.Delay(_stateCheckDelay * 2, token);
            }
        }
    }

    private bool PrepareDlls()
    {
        try
        {
            // An exact string comparison, so a path that differs only in case or a trailing
            // separator still goes through the copy.
            if (_dllPath == AppDomain.CurrentDomain.BaseDirectory)
            {
                return true;
            }

            //Copy DLLs from _dllPath to AppDomain.CurrentDomain.BaseDirectory
            foreach (string file in Directory.GetFiles(_dllPath))
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                // Files already in the base directory are kept and not overwritten.
                if (!File.Exists(destFile))
                {
                    File.Copy(file, destFile);
                }
            }

            return true;
        }
        catch
        {
            // Any IO error gives false, and Connect then throws.
            return false;
        }
    }
    
    /// <summary>
    /// Gives every message from this client the "[WireGuard]" prefix unless the caller supplies
    /// another.
    /// </summary>
    protected override void Log(string message, string prefix = "[WireGuard]", string? fileName = null)
    {
        base.Log(message, prefix, fileName);
    }
}

/// <summary>
/// PrivateIp picks how a connection is detected and monitored. With it, pings to that address
/// decide; without it, peer traffic counters decide and monitoring only checks that the service is
/// running.
/// </summary>
public class WireGuardConfig
{
    public string ConfigFilePath { get; set; } //To use Wireguard you need to provide a correct wireguard config file!
    public string? PrivateIp { get; set; }

    public WireGuardConfig(string configFilePath, string? privateIp = null)
    {
        ConfigFilePath = configFilePath;
        PrivateIp = privateIp;
    }
}
