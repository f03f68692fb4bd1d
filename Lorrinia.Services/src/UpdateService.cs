/*
 * Keeps the application updated. It asks the updates repository for a newer MSI matching the
 * process architecture and records its version, URL and temp download path. Depending on
 * AgentUpdateType and settings, it then either sends a notification whose button opens an update
 * banner, or downloads silently. A silent download is checked for length and publisher signature,
 * then installed with an elevated quiet msiexec run. Runs are triggered by InitializeAsync, the
 * config toggle, an hourly timer, a socket new-version push and the banner button. All of them
 * share _isUpdateRunning and one download cancellation source.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using Lorrinia.Entities;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.SharedResources.Strings;

namespace Lorrinia.Services;

public class UpdateService : IUpdateService
{
    // Configuration & IPC inputs (owned by Services)
    private readonly IConfigurationService _configurationService;
    private readonly INotificationService _notificationService;
    private readonly IBannerService _bannerService;
    private readonly IAuthService _authService;
    private readonly ISocketService _socketService;
    private readonly ILogger _logger;

    // Cancellation tokens & UI contexts
    private NotificationContext? _notificationContext;
    private CancellationTokenSource? _downloadCancellationTokenSource;
    private CancellationTokenSource? _notificationCancellationTokenSource;
    private BannerContext? _bannerContext;

    // Update scheduling, file state
    private Timer? _updateTimer;
    private string? _setupFilePath;
    private string? _setupUrl;

    /// <summary>
    /// Set by RunSilentUpdate; cleared by CancelUpdate, RunSetupExecutable and the download's
    /// finally block.
    /// </summary>
    private bool _isUpdateRunning;

    public event EventHandler? UpdateAvailableChanged;

    // IUpdateService properties
    public Version? CurrentVersion { get; private set; }
    public Version? SetupVersion { get; private set; }
    /// <summary>
    /// False while no setup version is known. For example, 2.4.0 against 2.3.0 is true, and equal
    /// versions are false.
    /// </summary>
    public bool IsUpdateAvailable => SetupVersion != null && SetupVersion > CurrentVersion;

    public UpdateService(
        IConfigurationService configurationService,
        INotificationService notificationService,
        IBannerService bannerService,
        IAuthService authService,
        ISocketService socketService,
        ILogger logger)
    {
        CurrentVersion = ApplicationConstants.Version;
        _configurationService = configurationService;
        _notificationService = notificationService;
        _bannerService = bannerService;
        _authService = authService;
        _socketService = socketService;
        _logger = logger;

        _isUpdateRunning = false;

        // Enabling re-runs the check through Initialize. Disabling only disposes the timer and
        // leaves a running download alone.
        _configurationService.UpdateConfigChanged += (_, enabled) =>
        {
            if (enabled)
                Initialize();
            else
                _updateTimer?.Dispose();
        };

        // A push goes straight to the silent path whatever AgentUpdateType is;
        // DownloadActualVersion re-checks that a newer version exists.
        _socketService.NewVersionEvent += (_, _) => RunSilentUpdate();
    }

    /// <summary>
    /// Cancels any pending notification and opens the banner. The banner context is built once and
    /// reused until CancelUpdate clears it, so its message keeps the version it was built with. Its
    /// primary button starts the silent download, and its cancel button calls CancelUpdate.
    /// </summary>
    public void Update()
    {
        _notificationCancellationTokenSource?.SafeCancel();

        if (_downloadCancellationTokenSource == null)
            _downloadCancellationTokenSource = new CancellationTokenSource();

        _bannerContext ??= new BannerContext
        {
            Title = NotificationText.GetText("UpdateTitle") ?? string.Empty,
            Message = NotificationText.GetText("UpdateMessage")?.Replace("{version}", SetupVersion?.ToString() ?? string.Empty) ?? string.Empty,
            BannerType = BannerType.Update,
            PrimaryButtonMessage = _isUpdateRunning ? (NotificationText.GetText("UpdateDownloadingContent") ?? string.Empty) : (NotificationText.GetText("UpdateDownloadContent") ?? string.Empty),
            ProcessingMessage = string.Empty,
            IsProcessing = _isUpdateRunning,
            CancellationToken = _downloadCancellationTokenSource.Token,
            PrimaryButtonCommand = new RelayCommand(RunSilentUpdate),
            CancelButtonCommand = new RelayCommand(CancelUpdate)
        };

        _bannerService.OpenBanner(_bannerContext);
    }

    /// <summary>
    /// Drops the banner context and the download source so the next Update builds fresh ones.
    /// Clearing the flag lets a new run start even before the cancelled download reaches its
    /// finally block.
    /// </summary>
    public void CancelUpdate()
    {
        _downloadCancellationTokenSource?.SafeCancel();
        _notificationCancellationTokenSource?.SafeCancel();

        _bannerContext = null;
        _downloadCancellationTokenSource = null;
        _isUpdateRunning = false;
    }

    /// <summary>
    /// Called after login/startup. Performs initial update check if needed.
    /// </summary>
    public async Task InitializeAsync()
    {
        // A start flagged as coming after an update gets a success notification naming the
        // now-current version.
        if (RegistryUtility.IsLaunchAfterUpdate())
        {
            _notificationService.SendNotification(new NotificationContext
            {
                TitleList = new List<string> { "New version has been installed!" },
                Message = $"Version {CurrentVersion} is ready to be used.",
                Type = NotificationType.Success
            });
        }

        // If no user is logged in or override is off → perform initial check
        if (_authService.State == AuthState.None || !_configurationService.AutomaticUpdates)
        {
            await Initialize();
        }
    }

    /// <summary>
    /// Does nothing unless a newer version is known. NOTIFY_USERS sends a notification only while
    /// no notification context is stored. Other policies go silent only for AUTOMATIC_SILENT, when
    /// AutomaticUpdates is on, or with no user signed in; otherwise nothing happens.
    /// </summary>
    public async Task RunUpdateProcedureAsync()
    {
        if (!IsUpdateAvailable)
            return;

        // Notification behavior:
        if (_configurationService.AgentUpdateType == AgentUpdateType.NOTIFY_USERS)
        {
            // Only send one notification at a time
            if (_notificationContext == null)
            {
                await _logger.LogInfoAsync("NOTIFY_USERS - Sending update notification");

                _notificationCancellationTokenSource?.SafeCancel();
                _notificationCancellationTokenSource = new CancellationTokenSource();

                _notificationContext = new NotificationContext
                {
                    TitleList = new List<string> { NotificationText.GetText("NewVersionAvailableMessage") },
                    Message = NotificationText.GetText("UpdateMessage")?.Replace("{version}", SetupVersion?.ToString() ?? string.Empty) ?? string.Empty,
                    Type = NotificationType.Warning,
                    CancellationToken = _notificationCancellationTokenSource.Token,
                    ButtonCommand = new RelayCommand(() => Update())
                };

                _notificationService.SendNotification(_notificationContext);
            }
        }
        else if (_configurationService.AgentUpdateType == AgentUpdateType.AUTOMATIC_SILENT
                 || _configurationService.AutomaticUpdates || _authService.State == AuthState.None)
        {
            // Enforce update behavior: silent
            RunSilentUpdate();
        }
    }

    public async Task<bool> CheckForUpdatesAsync()
    {
        // The package type is the architecture plus "_MSI", e.g. X64 gives "X64_MSI".
        var response = await UpdatesRepository.CheckForUpdatesAsync(RuntimeInformation.ProcessArchitecture.ToString().ToUpper() + "_MSI");
        // A null response leaves the previous version, path and URL untouched.
        if (response is null)
            return false;

        SetupVersion = response.Version;
        var architecture = RuntimeInformation.ProcessArchitecture.ToString();
        // For example, version 2.4.0 on X64 with extension "msi" gives "Lorrinia_v2.4.0_X64.msi"
        // in the temp folder.
        _setupFilePath = Path.Combine(Path.GetTempPath(), $"Lorrinia_v{SetupVersion}_{architecture}.{response.Extension}");
        _setupUrl = response.Url;

        // Raised after every answered check, including one that finds no newer version.
        UpdateAvailableChanged?.Invoke(this, EventArgs.Empty);

        return IsUpdateAvailable;
    }

    private void RunSilentUpdate()
    {
        // Checked and set in one step, so a timer tick and a socket push arriving together start one download.
        if (!Interlocked.Exchange(ref _isUpdateRunning, true))
        {
            if (_downloadCancellationTokenSource == null)
                _downloadCancellationTokenSource = new CancellationTokenSource();

            if (_bannerContext != null)
            {
                _bannerContext.IsProcessing = true;
                _bannerContext.CancellationToken = _downloadCancellationTokenSource.Token;
            }

            // Started without awaiting. _setupUrl may still be null if no check has run; the
            // download then picks up the URL that its own check sets.
            _ = DownloadActualVersion(_setupUrl!, _downloadCancellationTokenSource.Token);
        }
    }

    /// <summary>
    /// Installs beside the current install folder. For a base directory "C:\Apps\Lorrinia_v2.3.0\",
    /// the first GetParent gives "C:\Apps\Lorrinia_v2.3.0" and the second gives "C:\Apps". Version
    /// 2.4.0 therefore goes to "C:\Apps\Lorrinia_v2.4.0". The calling thread blocks until msiexec
    /// exits.
    /// </summary>
    private void RunSetupExecutable(string version)
    {
        var baseDirInfo = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory);
        var rootDir = Directory.GetParent(baseDirInfo == null ? "" : baseDirInfo.FullName)?.FullName;

        if (rootDir == null)
            throw new InvalidOperationException("Cannot find parent directory!");

        string installDir = Path.Combine(rootDir, $"Lorrinia_v{version}");

        var psi = new ProcessStartInfo
        {
            FileName = "msiexec",
            Arguments = $"/i \"{_setupFilePath}\" INSTALLDIR=\"{installDir}\" LAUNCH_AFTER_INSTALL=\"yes\" INSTALL_DESKTOP_SHORTCUT=\"yes\" /quiet",
            Verb = "runas",
            // The runas verb needs the shell; the quiet install shows no window of its own.
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        _logger.LogInfoAsync("Starting setup " + _setupFilePath + ". INSTALLDIR: " + installDir);

        using var proc = Process.Start(psi);
        proc?.WaitForExit();

        _isUpdateRunning = false;

        _downloadCancellationTokenSource?.SafeCancel();
        // The next update needs a fresh source; the cancelled one would cancel its download at once.
        _downloadCancellationTokenSource = null;
    }

    private void StartUpdateTimer()
    {
        // The old timer is disposed first so only one timer ticks.
        _updateTimer?.Dispose();
        _updateTimer = new Timer(
            TimerElapsed,
            null,
            TimeSpan.FromSeconds(5),      // first run sooner
            TimeSpan.FromHours(1));       // then every hour
    }

    /// <summary>
    /// Each tick reuses an already-known newer version without a request. Otherwise it asks the
    /// repository.
    /// </summary>
    private async void TimerElapsed(object? state)
    {
        await _logger.LogInfoAsync("Automatic Update periodical check");

        if (await CheckForUpdates())
        {
            // The update policy decides, as after the first check: notify only, or install silently.
            await RunUpdateProcedureAsync();
        }
    }

    /// <summary>
    /// The hourly timer starts only when no newer version is found. When one is found, the
    /// procedure runs without being awaited and no timer is started.
    /// </summary>
    private async Task Initialize()
    {
        if (await CheckForUpdates())
        {
            _ = RunUpdateProcedureAsync();
        }
        else
        {
            StartUpdateTimer();
        }
    }

    /// <summary>
    /// Once a newer version is known, no further request is made, so later checks keep that version
    /// and URL.
    /// </summary>
    private async Task<bool> CheckForUpdates()
    {
        if (IsUpdateAvailable)
            return true;

        return await CheckForUpdatesAsync();
    }

    private async Task DownloadActualVersion(string url, CancellationToken cancellationToken)
    {
        try
        {
            // A push can come before any check, or after one that found nothing newer: the download
            // runs only for a newer version than this one.
            if (!await CheckForUpdates())
                return;
            // Covers a push that arrived before any check; the check above has just set _setupUrl.
            url ??= _setupUrl!;

            // The percent is truncated to a whole number. For example, 3,500,000 of 10,000,000
            // bytes gives "Downloading 35%".
            var processingPattern = NotificationText.GetText("UpdateProcessingMessage") ?? "Downloading {progress}%";

            // Download the setup file asynchronously using HttpClient.
            using var client = new HttpClient();
            // Reading headers first lets the body stream to disk instead of being buffered whole.
            // A non-success status throws into the general catch and is logged as an error.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            await _logger.LogInfoAsync($"Downloading setup v{SetupVersion} from {url}");

            var totalBytes = response.Content.Headers.ContentLength;

            // Removes any earlier copy so an old file cannot pass the length check.
            if (File.Exists(_setupFilePath))
                File.Delete(_setupFilePath);

            await using (var inputStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var fileStream = new FileStream(_setupFilePath!, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await CopyStreamWithProgress(inputStream, fileStream, totalBytes, progress =>
                {
                    if (_bannerContext != null)
                        _bannerContext.ProcessingMessage = processingPattern.Replace("{progress}", ((int)progress).ToString());
                }, cancellationToken);
            }

            // Verify download completeness; without a content length the finished copy is taken as whole
            if (File.Exists(_setupFilePath) && (totalBytes is null || new FileInfo(_setupFilePath).Length == totalBytes))
            {
                // The setup runs elevated, so only one signed by this program's publisher is run.
                if (!SignatureUtility.IsSignedByThisPublisher(_setupFilePath!))
                    throw new Exception("The setup file is not signed by this program's publisher.");

                if (_bannerContext != null)
                    _bannerContext.ProcessingMessage = "Installing…";

                // Runs on this same path, so the finally block below runs only after msiexec has
                // exited.
                RunSetupExecutable(SetupVersion!.ToString()!);
            }
            else
            {
                throw new Exception("File download incomplete or file not found.");
            }
        }
        catch (TaskCanceledException)
        {
            // Cancellation through the token ends quietly with an info log instead of an error.
            await _logger.LogInfoAsync("Download cancelled");
        }
        catch (Exception ex)
        {
            await _logger.LogErrorAsync($"[SETUP EXCEPTION]\n{ex}");
        }
        finally
        {
            // Every way out ends this run, so a later check, push or button can start another, and
            // the banner shows its buttons again instead of the progress.
            _isUpdateRunning = false;
            if (_bannerContext != null)
                _bannerContext.IsProcessing = false;
        }
    }

    /// <summary>
    /// Copies in 8 KiB chunks and reports the cumulative percent after each chunk. Without a known
    /// length, no progress is reported.
    /// </summary>
    private async Task CopyStreamWithProgress(Stream source, Stream destination, long? totalBytes, Action<double> reportProgress, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[8192];
        long totalReadBytes = 0;
        int readBytes;

        while ((readBytes = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer, 0, readBytes, cancellationToken);
            totalReadBytes += readBytes;

            if (totalBytes.HasValue)
                reportProgress(((double)totalReadBytes / totalBytes.Value) * 100);
        }
    }
}
