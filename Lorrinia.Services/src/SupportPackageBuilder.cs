/*
 * Builds a zip support package from the application's logs, encrypting everything that leaves the
 * machine. It looks up the signed-in user's email and derives an encryption key from it. Each log
 * is then staged in a temporary folder: logs that already carry an encrypted header are copied as
 * they are, and all others are sealed. An encrypted metadata document describing the app, OS, user
 * and device is staged next. The staging folder is then zipped into the base directory, and the
 * temporary folder is removed. Cancellation is checked only between these steps.
 */
using System.IO.Compression;
using System.Text.Json;
using Lorrinia.Entities.Models;
using Lorrinia.Infrastructure.Constants;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Infrastructure.Utilities.WMI;

namespace Lorrinia.Services;

public class SupportPackageBuilder
{
    /// <summary>
    /// Returns the full path of the zip. If the sign-in lookup fails, the error is swallowed and
    /// the email stays null, so the package is still built with a key from
    /// LogCrypto.KeyForEmail(null).
    /// </summary>
    public async Task<string> BuildAsync(CancellationToken token = default)
    {
        var logsFolder = AppDomain.CurrentDomain.BaseDirectory;
        if (string.IsNullOrEmpty(logsFolder) || !Directory.Exists(logsFolder))
            throw new BuilderException("The logs folder is unavailable.");

        string? email = null;
        Entities.DTOs.SignInContext? signInContext = null;
        try
        {
            signInContext = await ServiceLocator.GetAuthService().GetSignInContextAsync();
            email = signInContext?.User?.Email;
        }
        catch { }

        var key = LogCrypto.KeyForEmail(email);
        // The stamp has one-second resolution. Two builds within the same second get the same
        // package name, and Archive deletes the earlier zip before writing the new one.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var packageName = "Lorrinia-Support-" + stamp;

        // Staging area for package contents.
        var staging = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), packageName);
        // The staging folder sits inside a fresh GUID-named temp folder. The finally block deletes
        // that parent folder as a whole, which removes every staged copy.
        Directory.CreateDirectory(staging);
        try
        {
            // The token is checked only before each step, so a copy, metadata write or archive
            // that has already started runs to the end.
            token.ThrowIfCancellationRequested();
            CopyOrSealLogs(logsFolder, staging, key);
            token.ThrowIfCancellationRequested();
            WriteMetadata(staging, key, signInContext);
            token.ThrowIfCancellationRequested();

            var destination = Path.Combine(logsFolder, packageName + ".zip");
            Archive(staging, destination, packageName);
            // The zip already exists at this point, so a logging failure must not turn a finished
            // package into an error.
            try
            {
                await ServiceLocator.GetLogger()
                    .LogInfoAsync($"Support: package written to {Path.GetFileName(destination)}");
            }
            catch { }
            return destination;
        }
        finally
        {
            // Runs on success, failure and cancellation alike. Errors here are swallowed so they
            // cannot replace the returned path or the exception already in flight.
            try
            {
                var parent = Directory.GetParent(staging)?.FullName;
                if (parent != null && Directory.Exists(parent))
                    Directory.Delete(parent, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Each log path is read and written to staging. Already-sealed files keep their name; others
    /// are sealed and get ".enc" appended, e.g. "app.log" becomes "app.log.enc". A file that fails
    /// to read or write is skipped. Only a BuilderException, raised when sealing returns null,
    /// aborts the whole package.
    /// </summary>
    private static void CopyOrSealLogs(string logsFolder, string staging, byte[] key)
    {
        foreach (var source in Logger.LogFilePaths())
        {
            try
            {
                var data = ReadShared(source);
                var name = Path.GetFileName(source);
                if (IsSealed(data))
                {
                    File.WriteAllBytes(Path.Combine(staging, name), data);
                }
                else
                {
                    var sealed_ = LogCrypto.SealedDocument(data, key)
                                  ?? throw new BuilderException("Diagnostics could not be encrypted.");
                    File.WriteAllBytes(Path.Combine(staging, name + ".enc"), sealed_);
                }
            }
            catch (BuilderException) { throw; }
            catch { }
        }
    }

    private static byte[] ReadShared(string path)
    {
        // ReadWrite and Delete sharing lets the file be read while another handle still has it
        // open for writing or deleting.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Decodes at most the first 64 bytes as UTF-8 and compares ordinally against two header
    /// prefixes. An empty file decodes to "" and counts as unsealed.
    /// </summary>
    private static bool IsSealed(byte[] data)
    {
        var head = System.Text.Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 64));
        return head.StartsWith("#VPL1", StringComparison.Ordinal)
               || head.StartsWith("#LORRINIA-LOG v1 aes-256-gcm", StringComparison.Ordinal);
    }

    private static void WriteMetadata(string staging, byte[] key, Entities.DTOs.SignInContext? context)
    {
        var user = context?.User;
        var (hostname, serial) = SafeOsData();
        var version = ApplicationConstants.Version;
        // A sorted dictionary with ordinal comparison puts the JSON keys in a fixed order. Missing
        // values become empty strings. userName joins only the non-blank name parts, so a user
        // with just a last name "Smith" gives "Smith", and no names gives "".
        var meta = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["generatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["appVersion"] = version?.ToString() ?? string.Empty,
            ["appBuild"] = version?.Revision.ToString() ?? string.Empty,
            ["windows"] = Environment.OSVersion.Version.ToString(),
            ["processArchitecture"] =
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            ["osArchitecture"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ["environment"] = "https://be-prod.backend.example", // support packages are always prod-side
            ["userId"] = user?.Id ?? string.Empty,
            ["userEmail"] = user?.Email ?? string.Empty,
            ["userName"] = string.Join(" ", new[] { user?.FirstName, user?.LastName }
                                            .Where(part => !string.IsNullOrWhiteSpace(part))),
            ["workspace"] = context?.Workspace ?? string.Empty,
            ["deviceName"] = hostname,
            ["deviceSerial"] = serial,
            ["postureStatus"] = SafePostureStatus(),
        };
        // Only the sealed form of the metadata is written; no plain JSON copy ends up in staging.
        var plain = JsonSerializer.SerializeToUtf8Bytes(meta, new JsonSerializerOptions { WriteIndented = true });
        var sealed_ = LogCrypto.SealedDocument(plain, key)
                      ?? throw new BuilderException("Diagnostics could not be encrypted.");
        File.WriteAllBytes(Path.Combine(staging, "metadata.json.enc"), sealed_);
    }

    /// <summary>
    /// On any exception both values come back empty, so a device query failure never stops the
    /// package.
    /// </summary>
    private static (string hostname, string serial) SafeOsData()
    {
        try
        {
            var os = OperatingSystemDataUtility.GetOsData();
            return (os?.Hostname ?? string.Empty, os?.SerialNumber ?? string.Empty);
        }
        catch { return (string.Empty, string.Empty); }
    }

    /// <summary>
    /// Returns "" if resolving the service or reading its status throws.
    /// </summary>
    private static string SafePostureStatus()
    {
        try { return ServiceLocator.GetDPCService().DpcStatus.ToString(); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// An existing zip at the destination is replaced. Each staged file is stored as
    /// "packageName/relative" with forward slashes, so the archive unpacks into a single folder.
    /// Any failure becomes a BuilderException that carries only the original message.
    /// </summary>
    private static void Archive(string staging, string destination, string packageName)
    {
        try
        {
            if (File.Exists(destination)) File.Delete(destination);
            using var archive = ZipFile.Open(destination, ZipArchiveMode.Create);
            foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(staging, file).Replace('\\', '/');
                archive.CreateEntryFromFile(file, $"{packageName}/{relative}", CompressionLevel.Optimal);
            }
        }
        catch (Exception ex)
        {
            throw new BuilderException("Archiving failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The one exception type that CopyOrSealLogs rethrows instead of skipping the file.
    /// </summary>
    public class BuilderException : Exception
    {
        public BuilderException(string message) : base(message)
        {
        }
    }
}
