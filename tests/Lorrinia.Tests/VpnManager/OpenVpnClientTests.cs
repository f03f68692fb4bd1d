/*
 * Drives OpenVpnClient against the openvpn, tapinstall and tapctl executables found under
 * stubs/openvpn. Every state the client reports goes into a blocking collection, which WaitFor
 * drains in order. Each test gets a fresh instance with its own temporary folder for config and
 * credential files, and Dispose disconnects the client and deletes that folder.
 */
using System.Collections.Concurrent;
using VPNManager.Common;
using VPNManager.OpenVpn;

namespace Lorrinia.Tests.VpnManager;

public class OpenVpnClientTests : IDisposable
{
    // stubs/openvpn holds the openvpn.exe, tapinstall.exe and tapctl.exe stand-ins.
    internal static readonly string StubFolder = FindStubFolder();

    private readonly string _dir = Directory.CreateTempSubdirectory("ovpn").FullName;
    private readonly OpenVpnClient _client = new(StubFolder, "Lorrinia");
    /// <summary>
    /// States arrive from the client's own threads, so they go into a thread-safe collection that
    /// WaitFor takes from.
    /// </summary>
    private readonly BlockingCollection<VpnState> _states = new();

    /// <summary>
    /// Subscribed in the constructor, before any Connect, so the first CONNECTING state is
    /// captured.
    /// </summary>
    public OpenVpnClientTests() => _client.StateReceived += (_, state) => _states.Add(state);

    [Fact]
    public void ConnectReachesConnectedAndDisconnectReachesDisconnected()
    {
        _client.Connect(Config("client\nremote 127.0.0.1 1194\n"));
        var connecting = WaitFor(VpnState.CONNECTED);
        // The first state must be CONNECTING, and ADD_ROUTES must appear before CONNECTED.
        Assert.Equal(VpnState.CONNECTING, connecting[0]);
        Assert.Contains(VpnState.ADD_ROUTES, connecting);

        _client.Disconnect();
        var stopping = WaitFor(VpnState.DISCONNECTED);
        Assert.Equal(VpnState.DISCONNECTING, stopping[0]);
        Assert.Equal(VpnState.DISCONNECTED, _client.State);
    }

    /// <summary>
    /// Two failure cases: a remote line without a host must fail name resolution, and a credentials
    /// file with only a user-name line must end in AUTH_FAILED.
    /// </summary>
    [Theory]
    [InlineData("client\nremote\n", "user\npass\n", "Cannot resolve host address")]
    [InlineData("client\nremote 127.0.0.1 1194\n", "user-only\n", "AUTH_FAILED")]
    public async Task FailureRaisesErrorOccuredAndEndsDisconnected(string configText, string credentials, string expected)
    {
        var error = new TaskCompletionSource<string>();
        _client.ErrorOccured += (_, e) => error.TrySetResult(e.Message);
        var config = Config(configText);
        var credentialsFile = Path.Combine(_dir, "cred.txt");
        File.WriteAllText(credentialsFile, credentials);
        config.AuthCredential = new OpenVpnCredentials(credentialsFile);

        _client.Connect(config);

        Assert.Contains(expected, await error.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        var states = WaitFor(VpnState.DISCONNECTED);
        // A failed connection must not pass through CONNECTED on its way to DISCONNECTED.
        Assert.DoesNotContain(VpnState.CONNECTED, states);
    }

    private OpenVpnConfig Config(string text)
    {
        // Each call overwrites the same test.ovpn in the test's own folder.
        var file = Path.Combine(_dir, "test.ovpn");
        File.WriteAllText(file, text);
        return new OpenVpnConfig(new OpenVpnConfigFiles(file));
    }

    // The states received up to and including the expected one.
    private List<VpnState> WaitFor(VpnState expected)
    {
        var seen = new List<VpnState>();
        // Each take waits up to 15 seconds, so the limit applies between states, not to the whole
        // wait; states after the expected one stay queued for the next call.
        while (_states.TryTake(out var state, TimeSpan.FromSeconds(15)))
        {
            seen.Add(state);
            if (state == expected)
            {
                return seen;
            }
        }
        throw new TimeoutException($"No {expected}; saw {string.Join(",", seen)}");
    }

    private static string FindStubFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it reaches a folder that holds stubs/openvpn.
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "openvpn")))
        {
            dir = dir.Parent!;
        }
        return Path.Combine(dir.FullName, "stubs", "openvpn");
    }

    public void Dispose()
    {
        // Disconnect runs even after tests that already disconnected, before the folder holding
        // the config is deleted.
        _client.Disconnect();
        Directory.Delete(_dir, true);
    }
}
