/*
 * Tests of AuthService through the Backend collection fixture. A real sign-in context from the
 * backend is handed to the service, and the tests then check its state, the loaded user config and
 * sign-out. They also open the logs and support package written while signed in, using the key
 * derived from the user's email. Both tests share the singleton services from ServiceLocator, so
 * each one signs out before it ends.
 */
using System.IO.Compression;
using System.Text;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.EventArgs;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Services;

namespace Lorrinia.Tests.Services;

[Collection("Backend")]
public class AuthServiceTests(BackendFixture backend)
{
    /// <summary>
    /// Subscribes before calling ReceivedSignInResponse so an Ok state raised during the call is
    /// not missed, waits up to 10 seconds for it, then unsubscribes so later sign-ins don't
    /// complete this task.
    /// </summary>
    private static async Task SignInAsync(IAuthService auth, SignInContext context)
    {
        var signedIn = new TaskCompletionSource();
        void OnChanged(object? s, AuthStateChangedEventArgs e)
        {
            if (e.State == AuthState.Ok) signedIn.TrySetResult();
        }
        auth.AuthStateChanged += OnChanged;
        auth.ReceivedSignInResponse(context);
        await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(10));
        auth.AuthStateChanged -= OnChanged;
    }

    [Fact]
    public async Task SignInLoadsTheUserConfig_AndSignOutWithReportRevokesTheSession()
    {
        var auth = ServiceLocator.GetAuthService();
        var context = await backend.SignInAsync();

        await SignInAsync(auth, context);

        Assert.Equal(AuthState.Ok, auth.State);
        Assert.Same(context, await auth.GetSignInContextAsync());
        // Office-WiFi is the SSID list the backend returns in the user config, so this shows the
        // config was fetched during sign-in.
        Assert.Equal(["Office-WiFi"], ServiceLocator.GetConfigurationService().UserConfig.SSIDs.Value);

        await auth.SignOutAsync(reportDeviceSignOut: true);

        Assert.Equal(AuthState.None, auth.State);
        Assert.Null(await auth.GetSignInContextAsync());
        Assert.Null(ServiceLocator.GetConfigurationService().UserConfig);
        // Because reportDeviceSignOut was true, the old context no longer gets networks, and
        // GetNetworks returns null.
        Assert.Null(await NetworkRepository.GetNetworks(context));
    }

    [Fact]
    public async Task LogsAndSupportPackage_AreSealedUnderTheSignedInUsersKey()
    {
        var context = await backend.SignInAsync();
        await SignInAsync(ServiceLocator.GetAuthService(), context);
        var key = LogCrypto.KeyForEmail(context.User!.Email);
        var keys = new Dictionary<string, byte[]> { [LogCrypto.Fingerprint(key)] = key };
        await new Logger("Lorrinia").LogInfoAsync("support check");

        // The package is built while the user is still signed in; sign-out comes only afterwards.
        var archive = await new SupportPackageBuilder().BuildAsync();
        await ServiceLocator.GetAuthService().SignOutAsync();

        using var zip = ZipFile.OpenRead(archive);
        // Each entry starts with the LogCrypto header line, and every later line is one sealed
        // record; a record that fails to open adds nothing to the returned text.
        string Open(string name)
        {
            using var reader = new StreamReader(zip.Entries.Single(e => e.Name == name).Open());
            var lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(LogCrypto.Header, lines[0]);
            return string.Concat(lines.Skip(1).Select(line => Encoding.UTF8.GetString(LogCrypto.OpenRecord(line, keys) ?? [])));
        }
        Assert.Contains(context.User.Email, Open("metadata.json.enc"));
        Assert.Contains("support check", Open("Lorrinia.log"));
        File.Delete(archive);
    }
}
