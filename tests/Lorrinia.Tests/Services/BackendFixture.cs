using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Lorrinia.App.Utilities;
using Lorrinia.Entities.DTOs;
using Lorrinia.Services;
using Lorrinia.Stubs.Backend;
using Lorrinia.Entities.Services;

namespace Lorrinia.Tests.Services;

/// <summary>
/// Starts the stand-in backend on a loopback port, points the client at it (LORRINIA_BACKEND)
/// and wires the services the tests run through.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    private WebApplication _backend = null!;
    public HttpClient Http { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });
    public string Url { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        _backend = BackendApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _backend.StartAsync();
        Url = _backend.Urls.First();
        Environment.SetEnvironmentVariable("LORRINIA_BACKEND", Url);

        // ConfigureAppServices can't run here (registering DialogService loads WPF's Window, which
        // only the Windows desktop runtime holds), so its registrations of the services the
        // sign-in and the repositories run through are repeated; the socket service and all that
        // needs it throw here anyway, as SystemEvents can't be subscribed to on Linux.
        var services = new ServiceCollection();
        services.AddSingleton<ILogger>(_ => new Logger("Lorrinia", true));
        services.AddSingleton<IConfigurationService, ConfigurationService>();
        services.AddSingleton<INetworkMonitoringService, NetworkMonitoringService>();
        services.AddSingleton<INotificationService>(p => new NotificationService(p.GetRequiredService<INetworkMonitoringService>()));
        services.AddTransient<IApiClientFactory>(p => new ApiClientFactory(p));
        services.AddSingleton<IAuthService>(p => new AuthService(p.GetRequiredService<IConfigurationService>(),
            p.GetRequiredService<INotificationService>(), p.GetRequiredService<INetworkMonitoringService>()));
        ServiceLocator.BuildServices(services);
        ServiceLocator.InitializeRepositories();
    }

    /// <summary>
    /// Signs in through the backend's sign-in page and reads the context from the link it answers.
    /// </summary>
    public async Task<SignInContext> SignInAsync()
    {
        using var response = await Http.GetAsync(Url + "/sign-in/workspace?redirectUrl=Lorrinia");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return SingleInstanceAppLock.ReadSignInContext(response.Headers.Location!.OriginalString);
    }

    public async Task DisposeAsync()
    {
        await _backend.StopAsync();
        await _backend.DisposeAsync();
    }
}

[CollectionDefinition("Backend")]
public class BackendCollection : ICollectionFixture<BackendFixture>;
