/*
 * Exercises SocketServer end to end over loopback TCP by sending JSON commands and waiting for the
 * state messages it pushes back. The test builds a temporary tree with the files from
 * OpenVpnClientTests.StubFolder under the domain folder, plus a config and a credentials file in
 * the state folder. It starts the server on a free port and writes commands as raw UTF-8. Replies
 * accumulate in _received, which ReadUntilAsync scans and trims, so the expected messages must
 * arrive in the order they are awaited.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using VPNManager.Common.Utils.Sockets;

namespace Lorrinia.Tests.VpnManager;

public class SocketServerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, which Dispose deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("vpnsrv").FullName;
    /// <summary>
    /// Kept across calls so that text read past one match is still there for the next expectation.
    /// </summary>
    private readonly StringBuilder _received = new();
    private SocketServer? _server;

    [Fact]
    public async Task CommandsOverLoopbackDriveTheOpenVpnTunnel()
    {
        // SocketServer runs <CurrentDomainFolder>/OpenVPN/openvpn.exe.
        var domainFolder = Path.Combine(_root, "app", "domain");
        Directory.CreateDirectory(Path.Combine(domainFolder, "OpenVPN"));
        foreach (var stub in Directory.GetFiles(OpenVpnClientTests.StubFolder))
        {
            File.Copy(stub, Path.Combine(domainFolder, "OpenVPN", Path.GetFileName(stub)));
        }
        var stateFolder = Directory.CreateDirectory(Path.Combine(_root, "state")).FullName;
        File.WriteAllText(Path.Combine(stateFolder, "a.ovpn"), "client\nremote 127.0.0.1 1194\n");
        File.WriteAllText(Path.Combine(stateFolder, "cred.txt"), "user\npass\n");

        var endpoint = new IPEndPoint(IPAddress.Loopback, FreePort());
        _server = new SocketServer(endpoint, new SocketServerParams
        {
            CurrentDomainFolder = domainFolder,
            LocalStateFolder = stateFolder,
            WireGuardConfigFilename = "Lorrinia.conf",
            AppName = "Lorrinia",
            KillswitchAllowedApps = new(),
        });
        await _server.ConnectAsync();
        // The accept loop runs unawaited in the background and is started only after ConnectAsync.
        _ = _server.AcceptConnections();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(endpoint);
        var stream = tcp.GetStream();

        await SendAsync(stream, """{"Command":"STATE","Value":"OpenVPN"}""");
        await ReadUntilAsync(stream, """{"Command":"STATE","Value":"DISCONNECTED","Sender":"OpenVPN"}""");

        await SendAsync(stream, """{"Command":"CONNECT OVPN","Value":{"ConfigFile":"a.ovpn","CredentialsFile":"cred.txt"}}""");
        await ReadUntilAsync(stream, "\"Value\":\"CONNECTING\"");
        // CONNECTED is searched only in the text left after CONNECTING was consumed.
        await ReadUntilAsync(stream, "\"Value\":\"CONNECTED\",\"Sender\":\"OpenVPN\"");

        await SendAsync(stream, """{"Command":"DISCONNECT"}""");
        await ReadUntilAsync(stream, "\"Value\":\"DISCONNECTED\",\"Sender\":\"OpenVPN\"");
    }

    private static Task SendAsync(NetworkStream stream, string json) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(json)).AsTask();

    // Reads the pushed messages until the expected text arrives, and consumes them up to it.
    private async Task ReadUntilAsync(NetworkStream stream, string expected)
    {
        // Bounds each wait at 15 seconds; cancellation throws and fails the test instead of
        // hanging.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var buffer = new byte[4096];
        int at;
        while ((at = _received.ToString().IndexOf(expected, StringComparison.Ordinal)) < 0)
        {
            var read = await stream.ReadAsync(buffer, cts.Token);
            // A read of zero bytes means the server closed the connection, which would otherwise
            // loop forever.
            Assert.True(read > 0, $"Server closed; got {_received}");
            _received.Append(Encoding.UTF8.GetString(buffer, 0, read));
        }
        // For example, with "abcXYZdef" and expected "XYZ", at is 3, so six characters go and
        // "def" remains.
        _received.Remove(0, at + expected.Length);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _server?.Disconnect();
        Directory.Delete(_root, true);
    }
}
