/*
 * Keeps the user-scoped settings in step with the configuration service across sign-in and
 * sign-out, and carries settings over from an older version's settings folder. On an Ok auth
 * state, stored values are loaded into the service and written back once. After that, each
 * property change schedules a save that a newer change cancels within 350 ms. On a None state,
 * saving is gated off, the change handler is detached and any pending save is cancelled.
 * Initialize migrates the newest older user.config when this version has none yet, then deletes
 * older settings folders.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.DependencyInjection;
using Lorrinia.Entities.Services;
using Lorrinia.Services;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.EventArgs;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Extensions;

namespace Lorrinia.App.Settings
{
    /// <summary>
    /// Settings reach disk only while _settingsLoaded is true, which runs from an Ok auth state to
    /// the next None state.
    /// </summary>
    internal class ConfigurationController
    {
        private IConfigurationService _configurationService;
        private IAuthService _authService;
        private ILogger _logger;

        /// <summary>
        /// Source for the one pending debounced save; it is swapped under _lock whenever a save is
        /// scheduled or the user signs out, so a newer change or a sign-out cancels the wait of any
        /// earlier save.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// Read by SaveSettings on thread-pool tasks and written on auth events, hence volatile;
        /// without this gate a save before LoadSettings would overwrite the stored values with
        /// whatever the service held.
        /// </summary>
        private volatile bool _settingsLoaded = false;
        /// <summary>
        /// Makes cancelling, replacing and reading the token of _cancellationTokenSource one step
        /// for both handlers.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// The token source is created up front so _cancellationTokenSource is set before either
        /// handler runs.
        /// </summary>
        public ConfigurationController()
        {
            _configurationService = ServiceLocator.GetConfigurationService();
            _logger = ServiceLocator.GetLogger();

            _authService = ServiceLocator.GetAuthService();
            _authService.AuthStateChanged += OnAuthStateChanged;

            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Only None and Ok act; other states leave saving and the change handler as they are.
        /// </summary>
        private void OnAuthStateChanged(object? sender, AuthStateChangedEventArgs eventArgs)
        {
            if (eventArgs.State == AuthState.None)
            {
                // Cleared before the cancel, so a save whose delay ends after this point returns
                // at its gate without writing.
                _settingsLoaded = false;
                _configurationService.PropertyChanged -= OnConfigurationChanged;

                lock (_lock)
                {
                    // Cancels any pending save and leaves a fresh source for the next round of
                    // changes.
                    _cancellationTokenSource.SafeCancel();
                    _cancellationTokenSource = new CancellationTokenSource();
                }
            }
            else if (eventArgs.State == AuthState.Ok)
            {
                // Order matters: load stored values into the service, open the gate, write them
                // back once, and only then listen, so change events raised while loading schedule
                // no saves.
                LoadSettings();
                _settingsLoaded = true;
                SaveSettings();
                _configurationService.PropertyChanged += OnConfigurationChanged;
            }
        }

        /// <summary>
        /// Debounces saves: each change cancels the earlier wait and starts a new 350 ms one, so
        /// changes at 0, 100 and 200 ms give one save at about 550 ms.
        /// </summary>
        private void OnConfigurationChanged(object sender, PropertyChangedEventArgs e)
        {
            // Debounce
            CancellationToken token;
            lock (_lock)
            {
                _cancellationTokenSource.SafeCancel();
                _cancellationTokenSource = new CancellationTokenSource();
                // Taken here, so a run that starts after a later change still waits on its own token.
                token = _cancellationTokenSource.Token;
            }

            Task.Run(async () =>
            {
                try
                {
                    // Cancellation surfaces here as TaskCanceledException, also when the token is
                    // already cancelled before the delay starts, and is swallowed below.
                    await Task.Delay(350, token);
                    SaveSettings();
                }
                catch (TaskCanceledException)
                {
                    // Suppress
                }
            });
        }

        /// <summary>
        /// Hands the nine stored values to the service in a fixed positional order; VpnProtocol
        /// goes as stored text, "Default" unless saved otherwise.
        /// </summary>
        private void LoadSettings()
        {
            var service = ServiceLocator.Provider.GetRequiredService<IConfigurationService>();

            service.LoadSettings(
                Properties.Settings.Default.AlwaysOnVpn,
                Properties.Settings.Default.AutomaticWiFiSecurity,
                Properties.Settings.Default.TrustedWiFiNetworks,
                Properties.Settings.Default.ConnectOnLaunch,
                Properties.Settings.Default.Notifications,
                Properties.Settings.Default.AutomaticUpdates,
                Properties.Settings.Default.CrashReport,
                Properties.Settings.Default.UseVpnDns,
                Properties.Settings.Default.VpnProtocol);

        }

        /// <summary>
        /// Copies the service's nine values into the settings and persists them with one Save;
        /// returns at once until loaded.
        /// </summary>
        public void SaveSettings()
        {
            if (!_settingsLoaded)
            {
                return;
            }
            
            Properties.Settings.Default.AlwaysOnVpn = _configurationService.AlwaysOnVpn;
            Properties.Settings.Default.AutomaticWiFiSecurity = _configurationService.AutomaticWiFiSecurity;
            Properties.Settings.Default.TrustedWiFiNetworks = _configurationService.TrustedWiFiNetworks;
            Properties.Settings.Default.ConnectOnLaunch = _configurationService.ConnectOnLaunch;
            Properties.Settings.Default.Notifications = _configurationService.Notifications;
            Properties.Settings.Default.AutomaticUpdates = _configurationService.AutomaticUpdates;
            Properties.Settings.Default.CrashReport = _configurationService.CrashReport;
            Properties.Settings.Default.UseVpnDns = _configurationService.UseVpnDns;
            // Stored as its ToString text, which LoadSettings later hands back as a string.
            Properties.Settings.Default.VpnProtocol = _configurationService.VpnProtocol.ToString();

            Properties.Settings.Default.Save();
        }
        
        /// <summary>
        /// Any exception in the steps below is logged with its full message and not rethrown.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Get current version folder
                var userConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                var currentFolder = Path.GetDirectoryName(userConfig.FilePath);
                var settingsBaseFolder = Path.GetDirectoryName(currentFolder);
                var localAppDataPath = Path.GetDirectoryName(settingsBaseFolder);

                // Compared against folder names parsed as Version, so folders named for this or
                // newer versions are never migrated or deleted.
                var currentVersion = ApplicationConstants.Version;

                var previousConfig = FindPreviousVersionConfig(
                    localAppDataPath!, 
                    currentFolder!, 
                    currentVersion
                );

                // Cleanup runs only when an older config was found, so with none nothing is
                // deleted. An old folder whose delete failed is found again, but once this version
                // has saved a user.config of its own it is not migrated again over newer changes.
                if (previousConfig != null)
                {
                    if (!File.Exists(userConfig.FilePath))
                        MigrateSettingsFromPreviousVersion(previousConfig);
                    CleanupPreviousVersionFolders(localAppDataPath!, settingsBaseFolder!);
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorAsync($"Failed to apply previous version settings. {ex.GetFullMessage()}");
            }
        }

        private string? FindPreviousVersionConfig(string localAppDataPath, string currentFolder, Version currentVersion)
        {
            try
            {
                // Get all version folders
                var allVersionFolders = Directory.GetDirectories(localAppDataPath, "Lorrinia_*");

                Version? highestPreviousVersion = null;
                string? foundConfigPath = null;

                foreach (var settingsBaseFolder in allVersionFolders)
                {
                    var versionSubfolders = Directory.GetDirectories(settingsBaseFolder);

                    foreach (var versionFolder in versionSubfolders)
                    {
                        // Skip current version
                        if (string.Equals(versionFolder, currentFolder, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var folderName = Path.GetFileName(versionFolder);

                        if (Version.TryParse(folderName, out var folderVersion))
                        {
                            // Only look at versions older than current
                            if (folderVersion < currentVersion)
                            {
                                // Find highest previous version
                                if (highestPreviousVersion == null || folderVersion > highestPreviousVersion)
                                {
                                    var configPath = Path.Combine(versionFolder, "user.config");
                                    if (File.Exists(configPath))
                                    {
                                        highestPreviousVersion = folderVersion;
                                        foundConfigPath = configPath;
                                    }
                                }
                            }
                        }
                    }
                }

                return foundConfigPath;
            }
            catch (Exception ex)
            {
                _logger.LogErrorAsync($"Error finding previous version: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Copies matching entries from the old file's settings section, found by this settings
        /// class's full name, into Settings.Default by reflection, then saves once.
        /// </summary>
        private void MigrateSettingsFromPreviousVersion(string previousConfigPath)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(previousConfigPath);

                // With no such section nothing is set, saved or reported as applied.
                var settingsNode = doc.SelectSingleNode("//userSettings/Lorrinia.App.Properties.Settings");
                if (settingsNode != null)
                {
                    foreach (XmlNode node in settingsNode.ChildNodes)
                    {
                        var name = node.Attributes?["name"]?.Value;
                        var value = node.SelectSingleNode("value")?.InnerText;

                        // Entries with an empty name or value, or a name with no matching
                        // property, are skipped.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                        {
                            var property = Properties.Settings.Default.GetType().GetProperty(name);
                            if (property != null)
                            {
                                // A value that fails to convert keeps its current value and is
                                // logged; the other entries are still migrated and saved.
                                try
                                {
                                    // Converts the stored text to the property's type, e.g. "True"
                                    // becomes bool true for AlwaysOnVpn.
                                    var convertedValue = Convert.ChangeType(value, property.PropertyType);
                                    property.SetValue(Properties.Settings.Default, convertedValue);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogErrorAsync($"Failed to apply previous version setting {name}: {ex.Message}");
                                }
                            }
                        }
                    }

                    Properties.Settings.Default.Save();
                    _logger.LogInfoAsync($"Settings successfully applied from previous version");
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorAsync($"Failed to apply previous version settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes whole Lorrinia_* base folders other than the current one, and inside the current
        /// one only version subfolders older than the running version; the running version's
        /// folder, newer versions and non-version names stay.
        /// </summary>
        private void CleanupPreviousVersionFolders(string localAppDataPath, string currentSettingsBaseFolder)
        {
            try
            {
                var allSettingsFolders = Directory.GetDirectories(localAppDataPath, "Lorrinia_*");

                var currentConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                var currentVersionFolder = Path.GetDirectoryName(currentConfig.FilePath);

                var currentVersion = ApplicationConstants.Version;


                // Each base folder has its own try, so one folder that fails to delete doesn't
                // stop the rest.
                foreach (var settingsFolder in allSettingsFolders)
                {
                    try
                    {
                        // Only inspect and prune older versions from current settings base folder
                        if (string.Equals(settingsFolder, currentSettingsBaseFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            var versionFolders = Directory.GetDirectories(settingsFolder);

                            foreach (var versionFolder in versionFolders)
                            {
                                // Keep the current running version folder no matter what
                                if (string.Equals(versionFolder, currentVersionFolder, StringComparison.OrdinalIgnoreCase))
                                    continue;

                                var folderName = Path.GetFileName(versionFolder);

                                if (Version.TryParse(folderName, out var folderVersion))
                                {
                                    // If folder is an older version, delete
                                    if (folderVersion < currentVersion)
                                    {
                                        try
                                        {
                                            // A failed delete is ignored. The folder then survives
                                            // and is found again on the next start, which only
                                            // retries the delete.
                                            Directory.Delete(versionFolder, recursive: true);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // If subfolder isn't current settings base folder, delete
                            Directory.Delete(settingsFolder, recursive: true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogErrorAsync($"Error cleaning up previous version folders: {ex.Message}");
            }
        }

    }
}
