/*
 * Registers the app's services and view models with a Microsoft.Extensions.DependencyInjection
 * container through two extension methods on IServiceCollection. ConfigureAppServices wires the
 * service graph: most entries are singletons built by factory lambdas that pull their dependencies
 * from the provider, so each dependency is created once and shared by every consumer.
 * ConfigureMVVM registers the view models, and two of them take services registered by the first
 * method. Both methods must run on the same collection before the provider is built.
 */
using Microsoft.Extensions.DependencyInjection;
using Lorrinia.Entities.Services;
using Lorrinia.Services;
using Lorrinia.ViewModels.Components;
using Lorrinia.ViewModels.Minimized;
using Lorrinia.ViewModels.Settings;
using Lorrinia.ViewModels.Views;

namespace Lorrinia.ViewModels.Common
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Factory lambdas run only when a service is first resolved, not here. The order of these
        /// registrations does not decide which instance a consumer gets. A missing registration
        /// surfaces as an InvalidOperationException from GetRequiredService at that first resolve.
        /// </summary>
        public static void ConfigureAppServices(this IServiceCollection services)
        {
            // Registra las implementaciones de los servicios
            services.AddTransient<IApiClient, ApiClient>();
            // One shared logger named "Lorrinia"; every factory below that asks for ILogger gets
            // this same instance.
            services.AddSingleton<ILogger>(provider =>
            {
                return new Logger("Lorrinia", true);
            });
            services.AddSingleton<IDialogService, DialogService>();
            services.AddSingleton<IBannerService, BannerService>();
            services.AddSingleton<IVpnConfigService, VpnConfigService>();
            services.AddSingleton<IConfigurationService, ConfigurationService>();
            services.AddSingleton<IWirelessNetworksService, WirelessNetworksService>();
            services.AddSingleton<IIpService, IpService>();
            services.AddSingleton<INetworkMonitoringService, NetworkMonitoringService>();
            // Registered under its concrete type rather than an interface, so consumers must
            // request WatcherService itself.
            services.AddSingleton<WatcherService>(provider =>
            {
                return new WatcherService(
                    provider.GetRequiredService<ILogger>()
                );
            });
            services.AddSingleton<INotificationService>(provider =>
            {
                return new NotificationService(
                    provider.GetRequiredService<INetworkMonitoringService>()
                );
            });
            // The factory is handed the IServiceProvider itself. Being transient, each resolve
            // yields a new factory.
            services.AddTransient<IApiClientFactory>(provider =>
            {
                return new ApiClientFactory(provider);
            });
            // AuthService is a hub: the socket, networks, update, VPN and always-on factories
            // below all resolve it. Its first creation also creates the configuration,
            // notification and network-monitoring singletons.
            services.AddSingleton<IAuthService>(provider =>
            {
                return new AuthService(
                    provider.GetRequiredService<IConfigurationService>(),
                    provider.GetRequiredService<INotificationService>(),
                    provider.GetRequiredService<INetworkMonitoringService>()
                );
            });
            // The socket service gets its own logger, built here, named "Lorrinia_socket", instead
            // of the shared ILogger.
            services.AddSingleton<ISocketService>(provider =>
            {
                return new SocketService(
                    provider.GetRequiredService<IAuthService>(),
                    provider.GetRequiredService<INetworkMonitoringService>(),
                    new Logger("Lorrinia_socket", true)
                );
            });
            services.AddSingleton<INetworksService>(provider =>
            {
                return new NetworksService(
                    provider.GetRequiredService<IAuthService>(),
                    provider.GetRequiredService<ISocketService>(),
                    provider.GetRequiredService<INetworkMonitoringService>(),
                    provider.GetRequiredService<ILogger>()
                );
            });
            services.AddSingleton<IUpdateService>(provider =>
            {
                return new UpdateService(
                    provider.GetRequiredService<IConfigurationService>(),
                    provider.GetRequiredService<INotificationService>(),
                    provider.GetRequiredService<IBannerService>(),
                    provider.GetRequiredService<IAuthService>(),
                    provider.GetRequiredService<ISocketService>(),
                    provider.GetRequiredService<ILogger>()
                );
            });
            services.AddSingleton<IDPCService>(provider =>
            {
                return new DevicePostureCheckService(
                    provider.GetRequiredService<ILogger>()
                );
            });
            // Resolving IVpnService first builds all ten dependencies that are not yet created.
            // UpdateService and SocketService, for example, in turn build AuthService, so the
            // first resolve of this service can instantiate much of the graph at once.
            services.AddSingleton<IVpnService>(provider =>
            {
                return new VpnService(
                    provider.GetRequiredService<IConfigurationService>(),
                    provider.GetRequiredService<INetworksService>(),
                    provider.GetRequiredService<INetworkMonitoringService>(),
                    provider.GetRequiredService<IAuthService>(),
                    provider.GetRequiredService<IVpnConfigService>(),
                    provider.GetRequiredService<ISocketService>(),
                    provider.GetRequiredService<IIpService>(),
                    provider.GetRequiredService<IUpdateService>(),
                    provider.GetRequiredService<ILogger>(),
                    provider.GetRequiredService<IBannerService>()
                );
            });
            // Depends on IVpnService, so its first resolve also triggers the whole VpnService
            // chain above.
            services.AddSingleton<IVpnDnsService>(provider =>
            {
                return new VpnDnsService(
                    provider.GetRequiredService<IConfigurationService>(),
                    provider.GetRequiredService<IVpnService>(),
                    provider.GetRequiredService<ILogger>()
                );
            });
            services.AddSingleton<IAlwaysOnService>(provider =>
            {
                return new AlwaysOnService(
                    provider.GetRequiredService<IWirelessNetworksService>(),
                    provider.GetRequiredService<INetworksService>(),
                    provider.GetRequiredService<IVpnService>(),
                    provider.GetRequiredService<IConfigurationService>(),
                    provider.GetRequiredService<IBannerService>(),
                    provider.GetRequiredService<ISocketService>(),
                    provider.GetRequiredService<INetworkMonitoringService>(),
                    provider.GetRequiredService<ILogger>()
                );
            });
        }

        /// <summary>
        /// View models registered without a lambda are built by constructor injection, with each
        /// constructor parameter resolved from the registrations made in ConfigureAppServices.
        /// </summary>
        public static void ConfigureMVVM(this IServiceCollection services)
        {
            // Registra los ViewModels
            services.AddSingleton<AppViewModel>();
            services.AddSingleton<MinimizedAppViewModel>();
            services.AddSingleton<NotificationViewModel>(provider =>
            {
                return new NotificationViewModel(
                    provider.GetRequiredService<INotificationService>()
                );
            });
            services.AddSingleton<BannerViewModel>(provider =>
            {
                return new BannerViewModel(
                    provider.GetRequiredService<IBannerService>()
                );
            });
            
            // Namespace-qualified because both the Views and Minimized namespaces are imported and
            // each has a LoginViewModel. Transient, so each resolve gets a fresh instance with no
            // state carried over.
            services.AddTransient<Views.LoginViewModel>();
            services.AddTransient<NetworksViewModel>();
            services.AddTransient<SplashViewModel>();
            // Singletons from here on keep their state for the provider's lifetime and are shared
            // by every consumer.
            services.AddSingleton<HomeViewModel>();
            services.AddSingleton<SupportViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<GeneralViewModel>();
            services.AddSingleton<NetworkViewModel>();
            services.AddSingleton<ProtocolsViewModel>();

            // The Minimized login view model is a singleton, unlike the transient Views one above.
            services.AddSingleton<Minimized.LoginViewModel>();
            services.AddSingleton<MainViewModel>();
        }
    }
}
