/*
 * A TCP control server that serves one local client at a time and drives the OpenVPN client, the
 * WireGuard client and the killswitch from JSON commands. ConnectAsync binds a fresh listener, and
 * AcceptConnections takes one client, closes the listener and starts ReceiveDataAsync in the
 * background. When the client leaves, that loop rebinds and waits for the next client. Each
 * received chunk is parsed as a SocketMessage and dispatched by HandleSocketMessageAsync. State
 * and error events from the VPN clients are pushed back to the client through SendMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VPNManager.Common.TapHelpers;
using VPNManager.OpenVpn;
using VPNManager.OpenVpn.Exceptions;
using VPNManager.Killswitch;
using VPNManager.WireGuard;

namespace VPNManager.Common.Utils.Sockets
{
    public class SocketServer : SocketClient
    {
        /// <summary>
        /// Root for config and credential files; null or empty means the current directory when
        /// paths are resolved.
        /// </summary>
        private readonly string _localStateFolder;
        private readonly string _wgConfigPath;
        private readonly OpenVpnClient _openVpnClient;
        private readonly WireGuardClient _wireGuardClient;
        private readonly KillswitchManager _killswitchManager;
        /// <summary>
        /// Cancelled together with every WireGuard disconnect; the null-conditional call makes an
        /// unset source harmless.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Recreated for each listening cycle and closed once a client has been accepted.
        /// </summary>
        private Socket listener;

        /// <summary>
        /// Leaves the VPN clients and the killswitch unset, which is why several callers use
        /// null-conditional access on them.
        /// </summary>
        protected SocketServer(IPEndPoint endpoint) : base(endpoint) { }

        public SocketServer(IPEndPoint endpoint, SocketServerParams parameters) : this(endpoint)
        {
            _localStateFolder = parameters.LocalStateFolder;
            _wgConfigPath = Path.Combine(_localStateFolder, parameters.WireGuardConfigFilename);
            _openVpnClient = new OpenVpnClient(Path.Combine(parameters.CurrentDomainFolder, "OpenVPN", "openvpn.exe"));
            _openVpnClient.StateReceived += VpnClient_StateReceived;
            _openVpnClient.ErrorOccured += VpnClient_ErrorOccured;
            // Two levels above CurrentDomainFolder. For example, C:\App\bin\service gives C:\App,
            // so the allowed executable becomes C:\App\<AppName>.exe.
            var appDirPath = Directory.GetParent(parameters.CurrentDomainFolder).Parent.FullName;
            var appAbsPath = Path.Combine(appDirPath, $"{parameters.AppName}.exe");
            var firewallParams = new FirewallParams()
            {
                AllowIKEv2 = parameters.UseIKEv2,
                AllowedApps = new(parameters.KillswitchAllowedApps) { appAbsPath },

                AllowedTcpPorts = new() { (ushort)endpoint.Port },

            };
            _wireGuardClient = new WireGuardClient(new WireGuardConfig(_wgConfigPath), parameters.AppName, parameters.CurrentDomainFolder);
            _wireGuardClient.StateReceived += VpnClient_StateReceived;
            _killswitchManager = new(_wireGuardClient, _openVpnClient, firewallParams);
        }

        // Accept a single client connection
        public async Task AcceptConnections()
        {
            // ConnectAsync must run first, because it creates the listener this method awaits on.
            Log("Listening for socket connection, single client allowed");

            Client = await listener.AcceptAsync(); // Await a client connection

            Log("Client connected to socket");
            // Once a client connects, close the listener to prevent more clients from connecting
            listener.Close();

            //No need to wait till its end
            _ = Task.Run(ReceiveDataAsync);
        }

        public override void Disconnect()
        {
            // Tunnels are stopped before the base class closes the client socket.
            _openVpnClient?.Disconnect();
            _wireGuardClient?.Disconnect();
            base.Disconnect();
        }

        public override async Task ConnectAsync()
        {
            // A new socket is needed each cycle because the previous listener was closed after
            // accepting.
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Bind and listen
            listener.Bind(Endpoint);
            listener.Listen(backlog: 1);
            listener.Blocking = false;

            Log($"Local socket listening on {Endpoint.Address}:{Endpoint.Port}");
        }

        protected override async Task ReceiveDataAsync()
        {
            while (Client.IsRunning())
            {
                try
                {
                    // Asynchronously receive data from the connected client
                    int bytesRead = await Client.ReceiveAsync(new ArraySegment<byte>(Buffer), SocketFlags.None);

                    // Handle disconnection
                    if (bytesRead <= 0)
                    {
                        break; // Exit the loop if the client disconnects
                    }

                    // Convert received bytes into a string
                    var message = Encoding.UTF8.GetString(Buffer, 0, bytesRead);

                    if (!string.IsNullOrEmpty(message))
                    {
                        // Deserialize the message
                        var receivedObject = JsonSerializer.Deserialize<SocketMessage>(message);

                        if (receivedObject is null)
                        {
                            // Send response for invalid command
                            var response = JsonSerializer.Serialize(new SocketMessage() { Value = "INVALID COMMAND" });
                            byte[] responseBytes = Encoding.ASCII.GetBytes(response);
                            Client.Send(responseBytes);
                            continue;
                        }

                        // Handle the message asynchronously
                        await HandleSocketMessageAsync(receivedObject);
                    }

                    // Continue waiting for more data
                }
                catch
                {
                    // Handle exceptions gracefully
                }
            }
            // After a disconnect the server listens again. ReceiveDataAsync and AcceptConnections
            // call each other in turn, so clients are served one after another.
            await ConnectAsync();
            await AcceptConnections();
        }

        /// <summary>
        /// Stops whichever tunnel is active so that a new connection does not run alongside it.
        /// </summary>
        private void DisconnectVpnBeforeConnect()
        {
            if (_openVpnClient.State.IsActive())
            {
                _openVpnClient.Disconnect();
            }
            if (_wireGuardClient != null && _wireGuardClient.State.IsActive())
            {
                _cts?.Cancel();
                _wireGuardClient.Disconnect();
            }
        }

        private void VpnClient_ErrorOccured(object sender, SocketErrorEventArgs e)
        {
            SendMessage(new SocketMessage()
            {
                Command = "ERROR",
                Value = e
            });
        }

        private void VpnClient_StateReceived(object sender, VpnState state)
        {
            // Any sender that is not the OpenVPN client is labelled WireGuard.
            var protocol = sender is OpenVpnClient ? "OpenVPN" : "WireGuard";

            SendMessage(new SocketMessage()
            {
                Command = "STATE",
                Value = state.ToString(),
                Sender = protocol
            });
        }

        private async Task HandleSocketMessageAsync(SocketMessage message)
        {
            // Unknown commands are ignored without a reply. Exceptions escaping a branch end up in
            // the receive loop's catch.
            switch (message.Command)
            {
                case "CONNECT OVPN":
                    // The parameters are parsed only when Value is raw JSON; any other value is
                    // answered with INVALID REQUEST.
                    if (message.Value is JsonElement jsonElement)
                    {
                        try
                        {
                            Log("Received message \"CONNECT OVPN\"");
                            var ovpnParameters = JsonSerializer.Deserialize<OvpnConnectParamsDto>(jsonElement);
                            // Both file names go through GetLocalStateFilePath, so a path outside
                            // the state folder throws and is reported as FAILED TO CONNECT.
                            var config = new OpenVpnConfig(files: new(GetLocalStateFilePath(ovpnParameters.ConfigFile)))
                            {
                                AuthCredential = new(GetLocalStateFilePath(ovpnParameters.CredentialsFile))
                            };
                            // Running tunnels are stopped only after both paths have been
                            // validated, so a rejected request leaves the current tunnel up.
                            DisconnectVpnBeforeConnect();
                            if (ovpnParameters.ProxyParams != null)
                            {
                                // The proxy is started before OpenVPN connects.
                                ProxyRunner.RunVPNXRayProxy(ovpnParameters.ProxyParams);
                            }
                            _openVpnClient.Connect(config);
                        }
                        catch (Exception e)
                        {
                            SendMessage(new SocketMessage()
                            {
                                Command = "OVPN ERROR",
                                Value = "FAILED TO CONNECT"
                            });
                        }
                    }
                    else
                    {
                        SendMessage(new SocketMessage()
                        {
                            Command = "OVPN ERROR",
                            Value = "INVALID REQUEST"
                        });
                    }
                    break;

                case "DISCONNECT":
                    Log("Received message \"DISCONNECT\"");

                    // Stops both protocols regardless of which one is active; the proxy is stopped
                    // only if it is running.
                    _openVpnClient?.Disconnect();
                    if (ProxyRunner.IsVpnProxyRunning)
                    {
                        ProxyRunner.StopVPNXRayProxy();
                    }
                    _cts?.Cancel();
                    _wireGuardClient?.Disconnect();
                    break;

                case "STATE":
                    // "WireGuard" queries the WireGuard client; any other value, including null,
                    // queries OpenVPN.
                    if (message.Value?.ToString() == "WireGuard")
                    {
                        _wireGuardClient?.RequestState();
                    }
                    else
                    {
                        _openVpnClient?.RequestState();
                    }
                    break;


                case "RESET NETWORK":
                    try
                    {
                        NetworkUtil.ResetNetworkSettings();
                    }
                    catch
                    {
                        SendMessage(new SocketMessage()
                        {
                            Command = "ERROR",
                            Value = "RESET FAILED"
                        });
                    }
                    break;

                case "ENABLE KSWITCH":
                    // A non-JSON value is ignored silently, whereas a missing Protocol is reported
                    // as KSWITCH ENABLE ERROR.
                    if (message.Value is JsonElement jsonObject)
                    {
                        try
                        {
                            var protocolParameters = JsonSerializer.Deserialize<KillswitchWhitelist>(jsonObject);
                            if (protocolParameters?.Protocol == null)
                            {
                                throw new Exception("Protocol is null");
                            }
                            _killswitchManager.Enable(protocolParameters);
                        }
                        catch
                        {
                            SendMessage(new SocketMessage()
                            {
                                Command = "KSWITCH ERROR",
                                Value = "KSWITCH ENABLE ERROR"
                            });
                        }
                    }
                    break;

                case "DISABLE KSWITCH":
                    try
                    {
                        _killswitchManager.Disable();
                    }
                    catch (Exception e)
                    {
                        SendMessage(new SocketMessage()
                        {
                            Command = "KSWITCH ERROR",
                            Value = "KSWITCH DISABLE ERROR"
                        });
                    }
                    break;

                case "VPN PARAMETERS":
                    // A JSON null deserializes to null and is ignored.
                    if (message.Value is JsonElement vpnParamsJson && JsonSerializer.Deserialize<KillswitchWhitelist>(vpnParamsJson) is KillswitchWhitelist vpnParams)
                    {
                        _killswitchManager.SetVpnParameters(vpnParams);
                    }
                    break;

                case "VPN IP":
                    if (message.Value?.ToString() is string ipString && IPAddress.TryParse(ipString, out _))
                    {
                        _killswitchManager.SetVpnIpAddress(ipString);
                    }
                    break;
            }
        }

        private static void Log(string msg) => Console.WriteLine($"[LOG] {msg}");

        /// <summary>
        /// Confines fileName to the state folder. With folder C:\State, "cfg.ovpn" gives
        /// C:\State\cfg.ovpn, but "..\x" resolves to C:\x and throws. The trailing separator on the
        /// prefix keeps C:\StateOld from matching C:\State. An absolute fileName replaces the base
        /// folder in Combine but is still checked.
        /// </summary>
        private string GetLocalStateFilePath(string fileName)
        {
            var baseFolder = Path.GetFullPath(string.IsNullOrEmpty(_localStateFolder) ? "." : _localStateFolder);
            var prefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseFolder, fileName));
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("File must be located in the local state folder");
            }
            return fullPath;
        }

        private static DirectoryInfo GetLocalStateFolder(string directoryName)
        {
            // The parent of LocalApplicationData plus "\Local" points back at the Local folder
            // itself.
            var localFolder = new DirectoryInfo(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).FullName + "\\Local");

            // Takes the first subfolder whose path contains "packages" in any case, then the most
            // recently written child whose path contains directoryName. If any step finds nothing,
            // the null-conditional chain yields null.
            var appDir = localFolder
                .GetDirectories()?.FirstOrDefault(x => x.FullName.ToLower().Contains("packages"))
                ?.GetDirectories()?.Where(x => x.FullName.Contains(directoryName))
                .ToList()
                .OrderBy(x => x.LastWriteTime)
                .LastOrDefault();

            return appDir == null ? null : new DirectoryInfo($"{appDir}\\LocalState");
        }
    }

    /// <summary>
    /// Constructor settings. WireGuardConfigFilename is combined with LocalStateFolder, and
    /// KillswitchAllowedApps must be non-null.
    /// </summary>
    public class SocketServerParams
    {
        public bool UseIKEv2 { get; set; }
        public string CurrentDomainFolder { get; set; }
        public string WireGuardConfigFilename { get; set; }
        public string LocalStateFolder { get; set; }
        public string AppName { get; set; }
        public List<string> KillswitchAllowedApps { get; set; }



    }
}
