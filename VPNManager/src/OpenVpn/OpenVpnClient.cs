/*
 * Connect starts openvpn.exe with a management port and hands that process to RunManagementAsync
 * on a background task. That task connects, sends its setup commands and feeds every line to
 * HandleManagementLine. Disconnect and ReportError set _stopping and let StopProcess wait for the
 * exit or kill the process; OnProcessExited then clears _process and reports DISCONNECTED. State
 * changes pass through SetState, which uses the Process that produced them to drop events from an
 * older run. _lock guards _state and _stopping, and _writerLock guards the management connection
 * and its writer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using VPNManager.Common;
using VPNManager.Common.TapHelpers;
using VPNManager.Common.Utils;
using VPNManager.OpenVpn.Exceptions;

namespace VPNManager.OpenVpn
{
    /// <summary>
    /// Runs openvpn.exe for one config and drives it through its management interface: the
    /// ">STATE:" lines become the client's state, ">BYTECOUNT:" lines become BytesReceived, and a
    /// fatal line, an authentication failure or a lost management connection become ErrorOccured
    /// followed by DISCONNECTED.
    /// </summary>
    public class OpenVpnClient : VpnClient<OpenVpnConfig>
    {
        private readonly object _lock = new object();
        private readonly object _writerLock = new object();
        private readonly string _openVpnFolder;
        private readonly string _openVpnExePath;
        private readonly string _applicationName;
        /// <summary>
        /// Starts as DISCONNECTED, which IsActive treats as inactive, so the first Connect goes
        /// ahead.
        /// </summary>
        private VpnState _state = VpnState.DISCONNECTED;
        private Process? _process;
        private TcpClient? _management;
        private StreamWriter? _managementWriter;
        /// <summary>
        /// True from Disconnect or the first reported error until the process exit is handled;
        /// while it is set, active states and further errors are dropped.
        /// </summary>
        private bool _stopping;

        // Time openvpn is given to exit after SIGTERM before it is killed.
        private const int ExitTimeoutMs = 5000;

        public override VpnState State
        {
            get
            {
                return _state;
            }

            set
            {
                // The setter passes no source process, so it skips the stale-process check but
                // still obeys the stopping and duplicate checks.
                SetState(value, null);
            }
        }

        public override event EventHandler<VpnState>? StateReceived;

        public override event EventHandler<SocketErrorEventArgs>? ErrorOccured;

        public override event EventHandler<BytesResponseEventArgs>? BytesReceived;

        // openVpnPath is the OpenVPN folder or the path of openvpn.exe in it.
        public OpenVpnClient(string openVpnPath, string? applicationName = null, ILogger? logger = null)
        {
            // For example, C:\OpenVPN\bin\openvpn.exe gives the folder C:\OpenVPN\bin; passing
            // that folder instead gives the same exe path by combining.
            if (Path.GetExtension(openVpnPath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                _openVpnExePath = openVpnPath;
                _openVpnFolder = Path.GetDirectoryName(openVpnPath) ?? "";
            }
            else
            {
                _openVpnFolder = openVpnPath;
                _openVpnExePath = Path.Combine(openVpnPath, "openvpn.exe");
            }
            _applicationName = applicationName ?? "OpenVPN";
            _logger = logger;
        }

        // Returns once openvpn runs; the states follow on StateReceived. An active client only
        // re-announces its state.
        public override void Connect(OpenVpnConfig config, CancellationToken? cancellationToken = null)
        {
            if (State.IsActive())
            {
                RequestState();
                return;
            }

            // A previous openvpn that is still stopping is ended first.
            StopProcess(_process, 0);

            // The adapter is prepared before openvpn is told by name, through --dev-node, to use
            // it.
            AdapterController.PrepareOvpnAdapter(_openVpnFolder);

            // Without a configured endpoint, a free loopback port is picked.
            var endpoint = config.ManagementEndpoint ?? new IPEndPoint(IPAddress.Loopback, GetFreePort());
            // --management-hold makes openvpn wait for "hold release". RunManagementAsync sends
            // that only after it has connected and turned state reports on, so early states are
            // not missed.
            var arguments = $"--config \"{config.Files.ConfigFile}\" --dev-node \"{AdapterController.OvpnAdapterName}\" --management {endpoint.Address} {endpoint.Port} --management-hold";
            if (config.AuthCredential != null)
            {
                arguments += $" --auth-user-pass \"{config.AuthCredential.FilePath}\"";
            }

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _openVpnExePath,
                    Arguments = arguments,
                    WorkingDirectory = _openVpnFolder,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            // The handler captures this Process, so OnProcessExited can tell its exit apart from
            // that of a later run.
            process.Exited += (_, _) => OnProcessExited(process);

            lock (_lock)
            {
                // Cleared before CONNECTING is set, because SetState drops active states while
                // _stopping is true.
                _stopping = false;
            }
            State = VpnState.CONNECTING;
            // Assigned before Start, so an immediate exit still matches _process in
            // OnProcessExited.
            _process = process;
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                _process = null;
                State = VpnState.DISCONNECTED;
                throw new OpenVpnException($"Failed to start {_openVpnExePath}", e);
            }
            Log($"Started openvpn (pid {process.Id}), management on {endpoint}");

            var token = cancellationToken ?? CancellationToken.None;
            _ = Task.Run(() => RunManagementAsync(process, endpoint, token));
        }

        // Asks openvpn to stop and returns at once; openvpn is killed when it has not exited in time.
        public override void Disconnect()
        {
            // Read once, because OnProcessExited may clear _process on another thread.
            var process = _process;
            if (process == null || HasExited(process))
            {
                RequestState();
                return;
            }

            lock (_lock)
            {
                _stopping = true;
            }
            // DISCONNECTING is not active, so SetState accepts it although _stopping is already
            // set; active states that openvpn reports after this are dropped.
            State = VpnState.DISCONNECTING;
            // With no management connection yet, the writer is null and nothing is sent;
            // StopProcess then kills openvpn after the timeout.
            SendCommand("signal SIGTERM");
            _ = Task.Run(() => StopProcess(process, ExitTimeoutMs));
        }

        public override void RequestState()
        {
            StateReceived?.Invoke(this, State);
        }

        private async Task RunManagementAsync(Process process, IPEndPoint endpoint, CancellationToken token)
        {
            var management = new TcpClient();
            try
            {
                // openvpn opens the management port shortly after it starts.
                while (true)
                {
                    try
                    {
                        // A failed connect while openvpn is alive is retried every 200 ms with a
                        // fresh TcpClient. Once the process has exited, the filter fails and the
                        // general catch below reports the error.
                        await management.ConnectAsync(endpoint.Address, endpoint.Port, token);
                        break;
                    }
                    catch (SocketException) when (!HasExited(process))
                    {
                        management.Dispose();
                        management = new TcpClient();
                        await Task.Delay(200, token);
                    }
                }

                using var reader = new StreamReader(management.GetStream());
                lock (_writerLock)
                {
                    _management = management;
                    // AutoFlush sends each command at once, ended by a bare "\n".
                    _managementWriter = new StreamWriter(management.GetStream()) { AutoFlush = true, NewLine = "\n" };
                }
                SendCommand("state on");
                // "bytecount 5" asks for a >BYTECOUNT line every 5 seconds; "hold release" comes
                // last, so openvpn proceeds only after reporting is set up.
                SendCommand("bytecount 5");
                SendCommand("hold release");

                string? line;
                while ((line = await reader.ReadLineAsync(token)) != null)
                {
                    HandleManagementLine(process, line);
                }

                // The end of the stream counts as an error only when nothing is stopping and this
                // is still the current process.
                if (!_stopping && process == _process)
                {
                    ReportError("Management connection lost");
                }
            }
            catch (OperationCanceledException)
            {
                Disconnect();
            }
            catch (Exception e)
            {
                if (!_stopping && process == _process)
                {
                    ReportError($"Management interface error: {e.Message}");
                }
            }
            finally
            {
                lock (_writerLock)
                {
                    // Cleared only when the connection is still this task's, so a newer run's
                    // connection is not wiped.
                    if (_management == management)
                    {
                        _management = null;
                        _managementWriter = null;
                    }
                }
                management.Dispose();
            }
        }

        private void HandleManagementLine(Process process, string line)
        {
            if (line.StartsWith(">STATE:"))
            {
                // >STATE:<time>,<state>,<description>,<local ip>,<remote ip>,...
                var fields = line.Substring(7).Split(',');
                if (fields.Length > 1 && Enum.TryParse<VpnState>(fields[1], out var state))
                {
                    SetState(state, process);
                }
            }
            else if (line.StartsWith(">BYTECOUNT:"))
            {
                // 11 is the length of ">BYTECOUNT:"; ">BYTECOUNT:1024,2048" reports 1024 bytes in
                // and 2048 out. A line without exactly two numbers is ignored.
                var fields = line.Substring(11).Split(',');
                if (fields.Length == 2 && ulong.TryParse(fields[0], out var bytesIn) && ulong.TryParse(fields[1], out var bytesOut))
                {
                    BytesReceived?.Invoke(this, new BytesResponseEventArgs(bytesIn, bytesOut));
                }
            }
            else if (line.StartsWith(">HOLD:"))
            {
                // Any later hold is released as well, so openvpn does not stay waiting.
                SendCommand("hold release");
            }
            else if (line.StartsWith(">FATAL:"))
            {
                // The text after ">FATAL:" becomes the error message.
                ReportError(line.Substring(7));
            }
            else if (line.StartsWith(">PASSWORD:Verification Failed"))
            {
                ReportError("AUTH_FAILED");
            }
            else
            {
                Log(line);
            }
        }

        // An error ends the connection: openvpn is stopped and the client reports DISCONNECTED.
        private void ReportError(string message)
        {
            lock (_lock)
            {
                if (_stopping)
                {
                    return;
                }
                // The first error wins: setting _stopping under the lock makes later calls return,
                // and so does an earlier Disconnect.
                _stopping = true;
            }
            Log($"Error: {message}");
            ErrorOccured?.Invoke(this, new SocketErrorEventArgs(message));
            var process = _process;
            // Waits up to ExitTimeoutMs and then kills; DISCONNECTED follows from OnProcessExited.
            _ = Task.Run(() => StopProcess(process, ExitTimeoutMs));
        }

        // A state from an openvpn that has already exited (source no longer the current process)
        // is dropped, so it cannot follow DISCONNECTED.
        private void SetState(VpnState value, Process? source)
        {
            lock (_lock)
            {
                // A null source comes from the State setter and is never treated as stale.
                if (source != null && source != _process)
                {
                    return;
                }

                // While stopping, active states from openvpn cannot turn the teardown back into a
                // connection.
                if (_stopping && value.IsActive())
                {
                    return;
                }

                if (_state == value)
                {
                    return;
                }
                _state = value;
            }
            // Logging and the event run outside the lock, so handlers do not run while holding it.
            Log($"State: {value}");
            StateReceived?.Invoke(this, value);
        }

        private void OnProcessExited(Process process)
        {
            lock (_lock)
            {
                // The exit of an older process is ignored. This also turns a second call for the
                // same process, from both the Exited event and StopProcess, into a no-op.
                if (process != _process)
                {
                    return;
                }
                if (!_stopping)
                {
                    // An exit code is logged only when the exit was not requested.
                    Log($"openvpn exited with code {process.ExitCode}");
                }
                _stopping = false;
                _process = null;
            }
            State = VpnState.DISCONNECTED;
        }

        // Waits up to timeoutMs for openvpn to exit, then kills it.
        private void StopProcess(Process? process, int timeoutMs)
        {
            if (process == null)
            {
                return;
            }
            try
            {
                // Connect passes 0, so a leftover process that has not exited is killed at once;
                // Kill(true) ends its child processes as well.
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill(true);
                    process.WaitForExit();
                }
            }
            catch { }
            // Called even when waiting or killing threw, so the exit is still handled.
            OnProcessExited(process);
        }

        private void SendCommand(string command)
        {
            lock (_writerLock)
            {
                try
                {
                    // A null writer means nothing is sent before management connects or after it
                    // is torn down; write failures are only logged.
                    _managementWriter?.WriteLine(command);
                }
                catch (Exception e)
                {
                    Log($"Failed to send \"{command}\": {e.Message}");
                }
            }
        }

        private static bool HasExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch
            {
                return true;
            }
        }

        private static int GetFreePort()
        {
            // Port 0 lets the system choose a port; the listener is stopped so openvpn can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected override void Log(string message, string prefix = "[OpenVPN]", string? fileName = null)
        {
            // With the default name, Log("State: CONNECTED") writes "[OpenVPN] [OpenVPN] State:
            // CONNECTED".
            base.Log(message, $"{prefix} [{_applicationName}]", fileName);
        }
    }
}
