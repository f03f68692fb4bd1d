using Microsoft.Extensions.DependencyInjection;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Repositories;

namespace Lorrinia.Services
{
    /// <summary>
    /// Provides static access to application services via Dependency Injection.
    /// </summary>
    public static class ServiceLocator
    {
        #region Properties

        /// <summary>
        /// Gets the service provider.
        /// </summary>
        public static ServiceProvider Provider { get; private set; } = null!;

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds services from services collection.
        /// </summary>
        public static void BuildServices(ServiceCollection services)
        {
            // Every getter below reads Provider, so this must run before any of them and before
            // the initialize calls.
            Provider = services.BuildServiceProvider();
        }

        /// <summary>
        /// Initializes repositories.
        /// </summary>
        public static void InitializeRepositories()
        {
            // Each repository gets the factory from the same provider. A factory that is not
            // registered throws here, because GetRequiredService never returns null.
            AuthRepository.Initialize(GetApiClientFactory());
            DeviceRepository.Initialize(GetApiClientFactory());
            DpcRepository.Initialize(GetApiClientFactory());
            NetworkRepository.Initialize(GetApiClientFactory());
            SessionRepository.Initialize(GetApiClientFactory());
            UpdatesRepository.Initialize(GetApiClientFactory());
        }

        /// <summary>
        /// Initializes all services asynchronously
        /// </summary>
        public static async Task InitializeServicesAsync()
        {
            // The watchdog, DNS service and network monitoring start synchronously, before the
            // awaited auth and update initialization. Network state events may therefore arrive
            // while those are still running.
            Provider.GetRequiredService<WatcherService>().StartWatchdog(false);
            GetVpnDnsService().Initialize();
            GetNetworkMonitoringService().StartMonitoring();

            // Update initialization begins only after auth initialization completes.
            await GetAuthService().InitializeAsync();
            await GetUpdateService().InitializeAsync();
        }

        /// <summary>
        /// Releases resources used by services.
        /// </summary>
        public static async Task ReleaseAsync()
        {
            // If any release call throws, the later releases and the success log are skipped.
            await GetLogger().LogInfoAsync("Releasing resources...");

            GetAlwaysOnService().Release();
            // The VPN release is awaited before the socket, network and DNS services are released,
            // so those are still available while it runs.
            await GetVpnService().ReleaseAsync();
            GetSocketService().Release();
            GetNetworksService().Release();
            GetWirelessNetworksService().Release();
            GetVpnDnsService().Release();

            await GetLogger().LogInfoAsync("Resources released successfully.");
        }

        #endregion

        #region Services

        /// <summary>
        /// Gets a service by type.
        /// </summary>
        public static T GetService<T>() where T : notnull => Provider.GetRequiredService<T>();

        /// <summary>
        /// Gets <see cref="IAuthService"/> service.
        /// </summary>
        public static IAuthService GetAuthService() => Provider.GetRequiredService<IAuthService>();

        /// <summary>
        /// Gets <see cref="IVpnService"/> service.
        /// </summary>
        public static IVpnService GetVpnService() => Provider.GetRequiredService<IVpnService>();

        /// <summary>
        /// Gets <see cref="IAlwaysOnService"/> service.
        /// </summary>
        public static IAlwaysOnService GetAlwaysOnService() => Provider.GetRequiredService<IAlwaysOnService>();

        /// <summary>
        /// Gets <see cref="IDialogService"/> service.
        /// </summary>
        public static IDialogService GetDialogService() => Provider.GetRequiredService<IDialogService>();

        /// <summary>
        /// Gets <see cref="INotificationService"/> service.
        /// </summary>
        public static INotificationService GetNotificationService() => Provider.GetRequiredService<INotificationService>();

        /// <summary>
        /// Gets <see cref="IConfigurationService"/> service.
        /// </summary>
        public static IConfigurationService GetConfigurationService() => Provider.GetRequiredService<IConfigurationService>();

        /// <summary>
        /// Gets <see cref="IWirelessNetworksService"/> service.
        /// </summary>
        public static IWirelessNetworksService GetWirelessNetworksService() => Provider.GetRequiredService<IWirelessNetworksService>();

        /// <summary>
        /// Gets <see cref="INetworksService"/> service.
        /// </summary>
        public static INetworksService GetNetworksService() => Provider.GetRequiredService<INetworksService>();

        /// <summary>
        /// Gets <see cref="INetworkMonitoringService"/> service.
        /// </summary>
        public static INetworkMonitoringService GetNetworkMonitoringService() => Provider.GetRequiredService<INetworkMonitoringService>();

        /// <summary>
        /// Gets <see cref="IDPCService"/> service.
        /// </summary>
        public static IDPCService GetDPCService() => Provider.GetRequiredService<IDPCService>();

        /// <summary>
        /// Gets <see cref="ISocketService"/> service.
        /// </summary>
        public static ISocketService GetSocketService() => Provider.GetRequiredService<ISocketService>();

        /// <summary>
        /// Gets <see cref="IUpdateService"/> service.
        /// </summary>
        public static IUpdateService GetUpdateService() => Provider.GetRequiredService<IUpdateService>();

        /// <summary>
        /// Gets <see cref="ILogger"/> service.
        /// </summary>
        public static ILogger GetLogger() => Provider.GetRequiredService<ILogger>();

        /// <summary>
        /// Gets <see cref="IApiClientFactory"/> service.
        /// </summary>
        public static IApiClientFactory GetApiClientFactory() => Provider.GetRequiredService<IApiClientFactory>();

        /// <summary>
        /// Gets <see cref="IVpnDnsService"/> service.
        /// </summary>
        public static IVpnDnsService GetVpnDnsService() => Provider.GetRequiredService<IVpnDnsService>();

        #endregion
    }
}
