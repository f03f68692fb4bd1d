using System.Text;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.Services;

public class Logger : ILogger, VPNManager.Common.ILogger
{
    private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
    private const long MaxFileSizeBytes = 10 * 1024 * 1024;

    // Current user's email to attribute the encrypted entries. While it isn't set we
    // seal with the anonymous key, so even "logged out" output is sealed rather
    // than readable plain.
    private static readonly object KeyLock = new object();
    private static string? _userEmail;
    private static byte[] _key = LogCrypto.AnonymousKey;
    private static string _fingerprint = LogCrypto.Fingerprint(LogCrypto.AnonymousKey);

    public static string? UserEmail
    {
        get { lock (KeyLock) return _userEmail; }
        set
        {
            lock (KeyLock)
            {
                if (_userEmail == value) return;
                _userEmail = value;
                _key = LogCrypto.KeyForEmail(value);
                _fingerprint = LogCrypto.Fingerprint(_key);
            }
        }
    }
    private readonly string _logFilename;
    private readonly bool _isEnabled;

    public Logger(string fileName, bool enabled = true)
    {
        _logFilename = fileName + ".log";
        _isEnabled = enabled;
    }

    public async Task LogDebugAsync(string message) 
    {
#if DEBUG
        await LogWithPrefixAsync(message, "[DEBUG]");
#else
        await Task.CompletedTask;
#endif
    }
    public async Task LogErrorAsync(string message) => await LogWithPrefixAsync(message, "[ERROR]");

    public async Task LogInfoAsync(string message) => await LogWithPrefixAsync(message, "[INFO]");
    
    public async Task LogAsync(string message, string? fileName = null)
    {
        await Semaphore.WaitAsync();
        try
        {
            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(fileName) ? _logFilename : fileName);

            byte[] key;
            string fingerprint;
            lock (KeyLock) { key = _key; fingerprint = _fingerprint; }

            var record = LogCrypto.Seal(message, key, fingerprint);
            if (record == null) return;

            SealLegacyPlaintextIfNeeded(filePath, key);

            RotateIfNeeded(filePath);

            if (!File.Exists(filePath))
                await File.WriteAllTextAsync(filePath, "#VPL1" + "\n");

            await File.AppendAllTextAsync(filePath, record + "\n");
        }
        catch (Exception) { }
        finally
        {
            Semaphore.Release();
        }
    }

    private async Task LogWithPrefixAsync(string message, string prefix)
    {
        if (_isEnabled)
            await LogAsync($"{prefix,-11} | {DateTime.Now:dd.MM.yyyy HH:mm:ss} | {message}");
    }

    public void Log(string message, string? fileName = null)
    {
        _ = LogAsync(message, fileName);
    }

    private static void RotateIfNeeded(string filePath)
    {
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists || info.Length < MaxFileSizeBytes) return;

            var previous = PreviousPathFor(filePath);
            if (File.Exists(previous))
                File.Delete(previous);
            File.Move(filePath, previous);
        }
        catch (Exception) { }
    }

    private static readonly HashSet<string> MigratedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static void SealLegacyPlaintextIfNeeded(string filePath, byte[] key)
    {
        if (!MigratedFiles.Add(filePath)) return;
        if (!File.Exists(filePath)) return;
        try
        {
            if (IsSealed(filePath)) return;
            var legacy = File.ReadAllBytes(filePath);
            // A file from some other product (the shared AppData directory) is
            // left alone rather than wrapped as if it were ours.
            var sealed_ = LogCrypto.SealedDocument(legacy, key);
            if (sealed_ == null) return;
            var archive = Path.ChangeExtension(filePath, null) + ".legacy.log";
            File.WriteAllBytes(archive, sealed_);
            File.Delete(filePath);
        }
        catch (Exception) { }
    }

    private static bool IsSealed(string filePath)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var first = reader.ReadLine();
            return first == "#VPL1" || first == "#LORRINIA-LOG v1 aes-256-gcm";
        }
        catch
        {
            return true;
        }
    }

    private static string PreviousPathFor(string filePath)
        => Path.ChangeExtension(filePath, null) + ".1.log";

    public static IReadOnlyList<string> LogFilePaths()
    {
        try
        {
            return Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory,
                    "*.log", SearchOption.TopDirectoryOnly)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
