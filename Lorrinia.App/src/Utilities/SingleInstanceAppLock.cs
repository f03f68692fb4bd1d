using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;
using Lorrinia.Entities.DTOs;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.App.Utilities;

/// <summary>
/// Keeps one running instance. A later instance hands its work to the running one over that
/// instance's loopback port and exits: the sign-in context when it was started for a Lorrinia: link
/// (the browser's sign-in callback), otherwise a request to show the window.
/// </summary>
public class SingleInstanceAppLock
{
    /// <summary>
    /// Global, so one instance runs per machine, as there is one tunnel.
    /// </summary>
    private const string MutexName = "Global\\" + ApplicationConstants.Name + "_SingleInstance";

    /// <summary>
    /// The URI scheme RegistryUtility.Scheme registers; the shell passes the whole link as "%1".
    /// </summary>
    private const string UriScheme = ApplicationConstants.Name + ":";

    /// <summary>
    /// Held for the life of the process, which owns the lock until it ends.
    /// </summary>
    private static Mutex? _mutex;

    public bool TryAcquireExclusiveLock(string[] args) {
        bool createdNew;
        try {
            var mutex = new Mutex(true, MutexName, out createdNew);
            if (createdNew) {
                _mutex = mutex;
                return true;
            }
            mutex.Dispose();
        } catch (UnauthorizedAccessException) {
            // The running instance is elevated and this one (started by the browser) is not, so
            // its mutex cannot even be opened: it is held all the same.
        }

        try {
            var link = args.FirstOrDefault(arg => arg.StartsWith(UriScheme, StringComparison.OrdinalIgnoreCase));
            SendSocketCommand(link is null
                ? ApplicationConstants.ActivateMsg
                : JsonSerializer.Serialize(ReadSignInContext(link)));
        } catch { }
        return false;
    }

    /// <summary>
    /// Builds the sign-in context from the sign-in link,
    /// lorrinia://sign-in?accessToken=..&amp;refreshToken=..&amp;workspace=..&amp;userId=..&amp;email=..&amp;firstName=..&amp;lastName=..
    /// (values URL-encoded).
    /// </summary>
    public static SignInContext ReadSignInContext(string link) {
        var query = HttpUtility.ParseQueryString(new Uri(link).Query);
        return new SignInContext {
            AccessToken = query["accessToken"] ?? string.Empty,
            RefreshToken = query["refreshToken"] ?? string.Empty,
            Workspace = query["workspace"] ?? string.Empty,
            User = new User {
                Id = query["userId"] ?? string.Empty,
                Email = query["email"] ?? string.Empty,
                FirstName = query["firstName"] ?? string.Empty,
                LastName = query["lastName"] ?? string.Empty
            }
        };
    }

    /// <summary>
    /// Sends one line to the running instance's listener, at the port it saved in the registry.
    /// Does nothing when no port is saved or no instance listens.
    /// </summary>
    public static void SendSocketCommand(string command) {
        try {
            var port = RegistryUtility.GetAppLockTcpPort();
            if (port is null) return;

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port.Value);
            using var writer = new StreamWriter(client.GetStream());
            writer.WriteLine(command);
        } catch { }
    }
}
