/*
 * Runs a device posture check against a profile fetched from the server and reports the result.
 * RunDpcAsync loads the profile and the constants, then picks the WINDOWS platform. CheckProcedure
 * then runs each rule check in a fixed order through PerformCheck, which turns a
 * DpcFailedException into a failed result, collects the server-side warning text and notifies the
 * user about the first failure only. SetDpcStatus stores the outcome, raises the change events and
 * posts the posture data. For CONTINUOUSLY profiles, a one-shot timer calls TimerCallback, which
 * gets a fresh sign-in context and re-enters RunDpcAsync, so each pass re-arms the timer.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Dpc;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Extensions;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Dpc;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Exceptions;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Helpers;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Utilities.WMI;
using Lorrinia.SharedResources.Strings;

namespace Lorrinia.Services
{
    public class DevicePostureCheckService : IDPCService, INotifyPropertyChanged
    {
        private ILogger _logger;
        /// <summary>
        /// One-shot timer for the next re-check. RunDpcAsync disposes and replaces it on each
        /// passing run, and a failed check leaves it null, which stops further checks.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Profile from the latest RunDpcAsync. SetDpcStatus reads its Name and TimerCallback reads
        /// its RunAt, while the check methods read only _dpcPlatform.
        /// </summary>
        private DpcParamsResponse _dpcParams;
        private DpcPlatform _dpcPlatform;
        private DpcStatus _dpcStatus;
        /// <summary>
        /// Token from the most recent RunDpcAsync call; TimerCallback checks it before each timed
        /// run and passes it back in.
        /// </summary>
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Static, so every instance shares it. The static ReplacePattern uses it to turn error
        /// parameters into readable text. It is null when no constants were returned.
        /// </summary>
        private static Dictionary<string, string> _dpcConstants;
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DpcStatus> DpcStatusChanged;

        /// <summary>
        /// Replaced by a new source each time PerformCheck sends an error notification, and its
        /// token is attached to that notification.
        /// </summary>
        public CancellationTokenSource DpcErrorCts { get; private set; }

        public DevicePostureCheckService(ILogger logger)
        {
            _logger = logger;
        }

        public DpcStatus DpcStatus => _dpcStatus;
        public async Task RunDpcAsync(SignInContext context, CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(context);

            await _logger.LogInfoAsync("Started DPC procedure");
            // The status is reset and PropertyChanged is raised before the profile fetch, so
            // listeners see NoStatus while the check runs. DpcStatusChanged is raised only later,
            // from SetDpcStatus.
            _dpcStatus = DpcStatus.NoStatus;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DpcStatus)));
            _cancellationToken = token;
            _dpcParams = await DpcRepository.GetDpcParamsAsync(context);

            var dpcConstants = await DpcRepository.GetDpcConstants(context);
            // Constant names become the keys, and duplicate names make ToDictionary throw.
            _dpcConstants = dpcConstants?.ToDictionary(dc => dc.Name, dc => dc.Value);

            // Exact, case-sensitive match on the platform type; when several match, the first one
            // is used.
            _dpcPlatform = _dpcParams?.Platforms.Find(p => p.Type == "WINDOWS");

            if (_dpcPlatform == null)
            {
                // No posture profile or no WINDOWS platform: skip all rule checks and settle on NoStatus.
                await _logger.LogInfoAsync(
                    $"[DPC] No posture profile for platform 'WINDOWS' " +
                    $"({(_dpcParams == null ? "no profile returned (404/empty)" : $"profile '{_dpcParams.Name}' has no matching platform")}) -> NoStatus, skipping all checks");
                SetDpcStatus(null, context, DpcStatus.NoStatus);
                return;
            }

            await _logger.LogInfoAsync(
                $"[DPC] Posture profile '{_dpcParams?.Name}' loaded for platform '{_dpcPlatform.Type}' with " +
                $"{_dpcPlatform.Rules?.Count ?? 0} rule(s); runAt={_dpcParams?.RunAt?.Type}");

            if (!await CheckProcedure(context))
            {
                // A failed check drops the timer before throwing, so no re-run is scheduled. When
                // the run came from the timer, TimerCallback's last catch absorbs the exception.
                _timer?.Dispose();
                _timer = null;
                await _logger.LogInfoAsync("DPC failed.");
                throw new DpcFailedException();
            }

            // Only CONTINUOUSLY profiles schedule a re-run. Any other RunAt type, or none, leaves
            // the timer as it is.
            if (_dpcParams.RunAt?.Type == "CONTINUOUSLY")
            {
                await _logger.LogInfoAsync("DPC passed.");
                _timer?.Dispose();
                // Interval is multiplied by 600,000 ms: Interval 1 gives 600,000 and Interval 3
                // gives 1,800,000. Timeout.Infinite as the period makes the timer fire once, and
                // the next passing run creates a new one.
                int dueTime = (int)_dpcParams.RunAt.Interval * 1000 * 600;
                _timer = new Timer(TimerCallback, null, dueTime, Timeout.Infinite);
            }
        }

        private async Task<bool> CheckProcedure(SignInContext signInContext)
        {
            // The running success value is passed as sendError, so after the first failure, later
            // failures still add warnings but send no more notifications.
            bool success = true;
            List<string> dpcErrors = [];

            DateTimeOffset checkTimestamp = DateTimeOffset.UtcNow;

            // One context object is reused for every check. Only Title changes, choosing the text
            // key for that rule, while Message and ColoredTitle stay the same.
            var mainContext = new DpcErrorContext { Title = "TitleAntivirus", Message = "Message1", ColoredTitle = "ColoredTitle1" };

            // All nine checks run even after one fails, because &= always evaluates PerformCheck.
            // A check whose rule is missing from the profile returns without throwing and counts
            // as passed.
            success &= PerformCheck(CheckAntiviruses, mainContext, success, dpcErrors);
            mainContext.Title = "TitleFileExists";
            success &= PerformCheck(CheckFile, mainContext, success, dpcErrors);
            mainContext.Title = "TitleCertificate";
            success &= PerformCheck(CheckCertificate, mainContext, success, dpcErrors);
            mainContext.Title = "TitleDiskEncryption";
            success &= PerformCheck(CheckDiskEncryption, mainContext, success, dpcErrors);
            mainContext.Title = "TitleProcessRunning";
            success &= PerformCheck(CheckProcesses, mainContext, success, dpcErrors);
            mainContext.Title = "TitleDevicePosture";
            success &= PerformCheck(CheckRegistry, mainContext, success, dpcErrors);
            mainContext.Title = "TitleWinSecurity";
            success &= PerformCheck(CheckWinSecurityCenter, mainContext, success, dpcErrors);
            mainContext.Title = "TitleOSVersion";
            success &= PerformCheck(CheckOsVersion, mainContext, success, dpcErrors);
            mainContext.Title = "TitleActiveDirectoryAssociation";
            success &= PerformCheck(CheckActiveDirectory, mainContext, success, dpcErrors);

            // The timestamp is taken before the checks start, so it marks the start of this pass.
            SetDpcStatus(checkTimestamp.ToUnixTimeMilliseconds(), signInContext, success ? DpcStatus.Healthy : DpcStatus.Unhealthy, dpcErrors);

            return success;
        }

        /// <summary>
        /// Returns false only for a DpcFailedException. The sendError flag decides whether the user
        /// is notified, but the warning text goes into errorsList either way.
        /// </summary>
        private bool PerformCheck(Action checkMethod, DpcErrorContext notificationErrorNames, bool sendError, List<string> errorsList)
        {
            try
            {
                checkMethod.Invoke();
            }
            catch (DpcFailedException ex)
            {
                var securityNotification = BuildNotificationContext(notificationErrorNames, ex, errorsList);

                if (sendError)
                {
                    DpcErrorCts = new CancellationTokenSource();
                    securityNotification.CancellationToken = DpcErrorCts.Token;

                    SendErrorNotification(securityNotification);
                }

                return false;
            }
            catch (InvalidOperationException)
            {
                return true;
            }

            return true;
        }

        private static INotificationContext BuildNotificationContext(DpcErrorContext mainContext, DpcFailedException ex, List<string> errorsList)
        {
            // Text keys are resolved through NotificationText, and TitleList starts empty and is
            // filled by ReplacePattern.
            var userContext = new Entities.DTOs.NotificationContext
            {
                TitleList = [],
                ColoredTitle = NotificationText.GetText(mainContext.ColoredTitle),
                Message = NotificationText.GetText(mainContext.Message),
                Type = NotificationType.Error,
            };

            var userErrorTitle = NotificationText.GetText(mainContext.Title);
            // The server key is the title key plus "Server", so "TitleCertificate" becomes
            // "TitleCertificateServer". User text goes into the notification, and server text goes
            // into the posture warnings list.
            var serverErrorTitle = NotificationText.GetText(mainContext.Title + "Server");

            ReplacePattern(userContext.TitleList, userErrorTitle, ex.ReplacePattern, ex.Params);
            ReplacePattern(errorsList, serverErrorTitle, ex.ReplacePattern, ex.Params);

            return userContext;
        }

        private static void SendErrorNotification(INotificationContext context)
        {
            ServiceLocator.GetNotificationService().SendNotification(context);
        }

        /// <summary>
        /// async void timer callback. The catches keep a failed re-check, which throws
        /// DpcFailedException, or a context fetch error from escaping onto the thread pool. Any
        /// error other than a failed check is logged and re-arms the timer, so continuous checking
        /// goes on.
        /// </summary>
        private async void TimerCallback(object state)
        {
            try
            {
                // If cancellation was requested since the last run, the timer is disposed and no
                // further check happens.
                if (_cancellationToken.IsCancellationRequested)
                {
                    _timer.Dispose();
                    return;
                }

                // A fresh sign-in context is fetched for each timed run instead of reusing the one
                // from the first call.
                var context = await ServiceLocator.GetAuthService().GetSignInContextAsync();

                await RunDpcAsync(context, _cancellationToken);
            }
            catch (Exception ex) when (ex is not DpcFailedException)
            {
                await _logger.LogErrorAsync($"[DPC] Timed re-check failed: {ex.GetFullMessage()}");
                // The timer is re-armed with the same interval formula. This works only while
                // _timer is still the instance that RunDpcAsync created.
                if (_dpcParams?.RunAt?.Type == "CONTINUOUSLY")
                    _timer?.Change((int)_dpcParams.RunAt.Interval * 1000 * 600, Timeout.Infinite);
            }
            catch
            {
                // Only a DpcFailedException reaches here. RunDpcAsync has already disposed the
                // timer, so the exception is dropped and continuous checking stops.
                return;
            }
        }

        private static void ReplacePattern(List<string> list, string message, string pattern, string[] parameters)
        {
            // If the pattern is empty or not in the message, the message is added unchanged, even
            // when it is null.
            if (string.IsNullOrEmpty(pattern) || message?.Contains(pattern) != true)
            {
                list.Add(message);
                return;
            }

            if (parameters?.Length > 0)
            {
                // Adds one entry per parameter. A message containing "{fileName}" with two paths
                // adds two entries, each path first converted through ToHumanReadable with the
                // loaded constants.
                foreach (var param in parameters)
                {
                    list.Add(message.Replace(pattern, param.ToHumanReadable(_dpcConstants)));
                }

                return;
            }

            // The pattern is present but there are no parameters, so the placeholder stays in the
            // text.
            list.Add(message);
        }

        private void SetDpcStatus(long? timestamp, SignInContext signInContext, DpcStatus status, List<string> dpcErrors = null)
        {
            _dpcStatus = status;
            DpcStatusChanged?.Invoke(this, DpcStatus);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DpcStatus)));
            // Called from RunDpcAsync with NoStatus, both LastPostureCheck and SecurityWarnings
            // are null.
            DpcRepository.SendPostureData(signInContext, new UpdateDpcContext
            {
                LastPostureCheck = timestamp,
                PosturePolicy = _dpcParams?.Name,
                SecurityWarnings = dpcErrors,
                PostureStatus = status.ToApiString()
            });

        }

        private void CheckAntiviruses()
        {
            try
            {
                // If the AntivirusProduct pass throws anything, including a failed match, it is
                // retried with AntiSpyWareProduct. Only the exception from that second pass
                // reaches PerformCheck.
                CheckSecurityProducts("AntivirusProduct");
            }
            catch
            {
                CheckSecurityProducts("AntiSpyWareProduct");
            }
        }

        private void CheckFile()
        {
            // Passes when PathOne exists, or when PathTwo is set and exists. With no FILE rule or
            // no PathOne, the check is skipped.
            var fileRule = _dpcPlatform?.Rules.Find(r => r.Type == "FILE");

            if (fileRule?.PathOne == null)
            {
                return;
            }

            var fileExists1 = File.Exists(fileRule.PathOne);

            if (fileExists1)
            {
                return;
            }

            var fileExists2 = fileRule.PathTwo != null && File.Exists(fileRule.PathTwo);

            if (fileExists2)
            {
                return;
            }

            // When PathTwo is set, both paths are reported, so the failure text lists each path
            // that was tried.
            string[] readablePaths = fileRule.PathTwo != null ? [fileRule.PathOne, fileRule.PathTwo] : [fileRule.PathOne];

            throw new DpcFailedException("{fileName}", readablePaths);
        }

        private void CheckProcesses()
        {
            var processRule = _dpcPlatform?.Rules.Find(r => r.Type == "PROCESS");

            if (processRule?.Process == null || processRule.Process.Count == 0)
            {
                return;
            }

            foreach (var process in processRule.Process)
            {
                try
                {
                    // Names are looked up without extension, so "agent.exe" becomes "agent". Every
                    // listed process must be running.
                    var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(process));

                    if (processes.Length == 0)
                    {
                        // Throwing here sends an empty result into the same catch as a lookup
                        // error, so both become a DpcFailedException naming the process.
                        throw new InvalidOperationException();
                    }
                }
                catch
                {
                    throw new DpcFailedException("{processName}", process);
                }
            }
        }

        private void CheckCertificate()
        {
            var rule = _dpcPlatform?.Rules.Find(r => r.Type == "CERTIFICATE");

            if (rule?.NameOne == null)
            {
                return;
            }

            // Every StoreName is tried in every StoreLocation, with the locations scanned in
            // parallel. The first certificate whose CN equals NameOne or NameTwo ends the search.
            var storeNames = Enum.GetValues(typeof(StoreName)).Cast<StoreName>();
            var storeLocations = Enum.GetValues(typeof(StoreLocation)).Cast<StoreLocation>();

            bool certificateFound = false;

            Parallel.ForEach(storeLocations, (storeLocation, state) =>
            {
                foreach (var storeName in storeNames)
                {
                    using (var store = new X509Store(storeName, storeLocation))
                    {
                        try
                        {
                            store.Open(OpenFlags.ReadOnly);
                            var certificate = store.Certificates.OfType<X509Certificate2>()
                                .FirstOrDefault(cert =>
                                {
                                    // Takes the first CN= value up to the next comma: subject
                                    // "CN=Device 42, O=Example" gives "Device 42", which is then
                                    // compared exactly and case-sensitively.
                                    var cnMatch = Regex.Match(cert.Subject, @"CN=([^,]+)");
                                    if (!cnMatch.Success) return false;

                                    var commonName = cnMatch.Groups[1].Value;

                                    return commonName == rule.NameOne || commonName == rule.NameTwo;
                                });

                            if (certificate != null)
                            {
                                certificateFound = true;
                                // Stop keeps new location iterations from starting.
                                // certificateFound is only ever set to true, so concurrent writes
                                // all agree.
                                state.Stop();
                                break;
                            }
                        }
                        catch
                        {
                            // A store that can't be opened or read is skipped, and finally still
                            // closes it.
                            continue;
                        }
                        finally
                        {
                            store.Close();
                        }
                    }
                }
            });

            if (!certificateFound)
            {
                throw new DpcFailedException("{certificateName}", rule.NameOne);
            }
        }

        private void CheckWinSecurityCenter()
        {
            var wsRule = _dpcPlatform?.Rules.Find(r => r.Type == "WINDOWS_SECURITY_CENTER");

            if (wsRule?.Securities == null || wsRule.Securities.Count == 0)
            {
                _logger.LogInfoAsync("[DPC] Windows Security Center check: no WINDOWS_SECURITY_CENTER rule (or empty securities list) -> skipped");
                return;
            }

            // DPC sends tokens like ANTIVIRUS, FIREWALL_AND_NETWORK_PROTECTION, WINDOWS_SECURITY_CENTER_SERVICE.
            // Normalise (strip non-alphanumeric, uppercase) and map each known alias to the check result.
            var securityChecks = new Dictionary<string, Func<bool>>
            {
                ["ANTIVIRUS"]                  = SecurityUtility.IsVirusProtectionEnabled,
                ["VIRUSANDTHREATPROTECTION"]   = SecurityUtility.IsVirusProtectionEnabled,
                ["VIRUSTHREATPROTECTION"]      = SecurityUtility.IsVirusProtectionEnabled,
                ["REALTIMEPROTECTION"]         = SecurityUtility.IsVirusProtectionEnabled,
                ["FIREWALL"]                   = SecurityUtility.IsFirewallEnabled,
                ["FIREWALLANDNETWORKPROTECTION"] = SecurityUtility.IsFirewallEnabled,
                ["FIREWALLNETWORKPROTECTION"]  = SecurityUtility.IsFirewallEnabled,
                ["WINDOWSSECURITYCENTERSERVICE"] = SecurityUtility.IsWscServiceRunning,
                ["SECURITYCENTERSERVICE"]      = SecurityUtility.IsWscServiceRunning,
                ["WINDOWSSECURITYCENTER"]      = SecurityUtility.IsWscServiceRunning,
            };

            // Every listed token is evaluated and logged even after one fails, and the single
            // exception is thrown at the end.
            bool failed = false;

            foreach (var security in wsRule.Securities)
            {
                var key = NormaliseSecurityToken(security);

                if (!securityChecks.TryGetValue(key, out var isEnabled))
                {
                    // Unknown token: log it and fail the check.
                    _logger.LogErrorAsync($"[DPC] Windows Security Center check: UNRECOGNISED security '{security}' (normalised '{key}') — cannot evaluate, failing the check. Add it to the alias table.");
                    failed = true;
                    continue;
                }

                bool enabled = isEnabled();
                _logger.LogInfoAsync($"[DPC] Windows Security Center check: '{security}' -> {(enabled ? "PASS" : "FAIL")}");

                if (!enabled)
                {
                    failed = true;
                }
            }

            if (failed)
            {
                throw new DpcFailedException();
            }
        }

        /// <summary>
        /// A null token normalises to an empty key, which matches no alias and so fails the check.
        /// </summary>
        private static string NormaliseSecurityToken(string security)
        {
            // Strip punctuation/spaces and uppercase so "Real-Time Protection" -> "REALTIMEPROTECTION",
            // matching the DPC tokens regardless of separator style.
            return new string((security ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        private void CheckDiskEncryption()
        {
            var diskEncryptionRule = _dpcPlatform?.Rules.Find(r => r.Type == "DISK_ENCRYPTION");

            if (diskEncryptionRule == null)
            {
                return;
            }

            // The rule carries no further settings here. Its presence alone requires disk
            // encryption to be on.
            if (!SecurityUtility.IsDiskEncryptionEnabled())
            {
                throw new DpcFailedException();
            }
        }

        private void CheckRegistry()
        {
            var deviceHealthRule = _dpcPlatform?.Rules.Find(r => r.Type == "REGISTRY");

            if (deviceHealthRule == null)
            {
                _logger.LogInfoAsync("[DPC] Registry check: no REGISTRY rule in posture profile -> skipped");
                return;
            }

            if (deviceHealthRule.Key == null)
            {
                _logger.LogInfoAsync("[DPC] Registry check: REGISTRY rule has no path/key -> skipped");
                return;
            }

            // Key and Value are handed to RegistryUtility, and failReason is used only in the log
            // line.
            var result = RegistryUtility.CheckRegistryValue(deviceHealthRule.Key, deviceHealthRule.Value, out string failReason);

            // Always log the outcome. Value may be empty when the rule is existence-only.
            _logger.LogInfoAsync($"[DPC] Registry check: path='{deviceHealthRule.Key}' expectedData='{(string.IsNullOrWhiteSpace(deviceHealthRule.Value) ? "<empty>" : deviceHealthRule.Value)}' -> {(result ? "PASS" : "FAIL")} ({failReason})");

            if (!result)
            {
                throw new DpcFailedException();
            }
        }

        private void CheckOsVersion()
        {
            var osRule = _dpcPlatform?.Rules.Find(r => r.Type == "OS_VERSION");

            // The check runs only when both Operator and VersionNumber are set.
            if (osRule?.Operator == null || osRule.VersionNumber == null)
            {
                return;
            }

            var currentVersionData = OperatingSystemDataUtility.GetOsData()?.Version;

            if (currentVersionData is null)
            {
                throw new InvalidOperationException("Failed to read current version!");
            }

            // Both sides are padded to four parts, so "10.0.19045" compares as 10.0.19045.0.
            if (!TryParseLooseVersion(currentVersionData, out var version) ||
                !TryParseLooseVersion(osRule.VersionNumber, out var reqVersion))
            {
                throw new InvalidOperationException("Failed to parse version value!");
            }

            bool result = false;

            // An operator not listed here leaves result false, so the check fails.
            switch (osRule.Operator)
            {
                case "EQUAL":
                    result = version == reqVersion;
                    break;
                case "GREATER":
                    result = version > reqVersion;
                    break;
                case "GREATER_OR_EQUAL":
                    result = version >= reqVersion;
                    break;
                case "LESS":
                    result = version < reqVersion;
                    break;
                case "LESS_OR_EQUAL":
                    result = version <= reqVersion;
                    break;
            }

            if (result is false)
            {
                throw new DpcFailedException();
            }
        }

        private void CheckActiveDirectory()
        {
            var adRule = _dpcPlatform?.Rules.Find(r => r.Type == "ACTIVE_DIRECTORY");

            if (adRule?.DirectoryOne == null)
            {
                return;
            }

            // Ordinal, case-sensitive equality with DirectoryOne, so a null domain fails.
            var currentDomain = OperatingSystemDataUtility.GetDomain();

            if (adRule.DirectoryOne != currentDomain)
            {
                throw new DpcFailedException();
            }
        }

        private void CheckSecurityProducts(string className)
        {
            var antivirusRule = _dpcPlatform?.Rules.Find(r => r.Type == "ANTI_VIRUS");

            if (antivirusRule?.Antiviruses == null || antivirusRule.Antiviruses.Count == 0)
            {
                return;
            }

            var securityProducts = SecurityUtility.GetSecurityProducts(className);

            bool securityProductExists = false;
            foreach (var securityProduct in securityProducts)
            {
                var company = securityProduct.CompanyName;
                var name = securityProduct.Name;
                var exePath = securityProduct.PathToExe;

                foreach (var requiredAntiVirus in antivirusRule.Antiviruses)
                {
                    // Underscores become spaces. A product passes on an exact case-insensitive
                    // name match, or for a one-word entry when the name contains that word.
                    var antiVirus = requiredAntiVirus.Replace("_", " ");

                    if (string.Equals(name, antiVirus, StringComparison.OrdinalIgnoreCase))
                    {
                        securityProductExists = true;
                        break;
                    }

                    var antiVirusSplit = antiVirus.Split(' ');

                    if (antiVirusSplit.Length == 1)
                    {
                        if (!name.Contains(antiVirus, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        securityProductExists = true;
                        break;
                    }

                    if (antiVirusSplit.Length > 1)
                    {
                        var firstWord = antiVirusSplit[0];
                        // Only the first two words are used. "ALPHA_GUARD_PRO" passes when the
                        // company contains "ALPHA" and the name or exe path contains "GUARD";
                        // "PRO" is ignored.
                        var lastWord = antiVirusSplit[1];

                        var containsCompany = company?.Contains(firstWord, StringComparison.OrdinalIgnoreCase);

                        if (containsCompany.HasValue && containsCompany.Value)
                        {
                            if (name.Contains(lastWord, StringComparison.OrdinalIgnoreCase) ||
                                exePath.Contains(lastWord, StringComparison.OrdinalIgnoreCase))
                            {
                                securityProductExists = true;
                                break;
                            }
                        }
                    }
                }

                // One matching product is enough, so the outer scan stops here.
                if (securityProductExists)
                {
                    break;
                }
            }

            if (!securityProductExists)
            {
                // The failure reports every required name, since any one of them would have
                // passed.
                throw new DpcFailedException("{antivirusName}", antivirusRule.Antiviruses.ToArray());
            }
        }

        private static bool TryParseLooseVersion(string input, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // A part that isn't a number becomes -1 and rejects the input. "10.0.beta" fails, and
            // so does "-3", because negative parts are rejected too.
            var parts = input.Split('.')
                             .Select(p => int.TryParse(p, out var n) ? n : -1)
                             .ToList();

            if (parts.Any(p => p < 0))
                return false;

            // Short versions are padded with zeros, so "10" becomes 10.0.0.0. Parts beyond the
            // fourth are never read.
            while (parts.Count < 4)
                parts.Add(0);

            version = new Version(parts[0], parts[1], parts[2], parts[3]);
            return true;
        }
    }
}
