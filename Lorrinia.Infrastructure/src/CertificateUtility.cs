/*
 * Keeps a string inside a self-signed certificate in the current user's personal store and reads
 * it back. A save creates a new 2048-bit RSA key and a one-year certificate whose subject is the
 * given name. It carries the string's UTF-8 bytes in a custom non-critical extension and replaces
 * earlier certificates of that exact name. A read takes the newest certificate with that exact
 * name and decodes the same extension. Both methods wait on one shared semaphore, so within the
 * process a read never runs between a save's removals and its add.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

public static class CertificateUtility
{
  private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

  public static async Task SaveStringToCertificateStoreAsync(string data, string subjectName)
  {
    await Semaphore.WaitAsync();
    try
    {
      using (var rsa = RSA.Create(2048))
      {
        var request = new CertificateRequest("cn=" + subjectName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var dataBytes = Encoding.UTF8.GetBytes(data);
        // The reader looks up this same OID string, so changing one without the other makes every
        // read return null.
        var subjectExtension = new X509Extension("1.2.3.4.5.6.7.8.1", dataBytes, false);
        request.CertificateExtensions.Add(subjectExtension);

        // NotBefore is the save time, which the reader sorts on, so the latest save wins even if
        // an older certificate stays behind.
        var cert = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1));

        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadWrite))
        {
          // The earlier certificates of this subject go, so a read finds only the value saved last.
          foreach (var old in store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false))
          {
            // The find matches subjects that contain the name, so this exact check keeps a save of
            // "vpn" from removing "vpn-test".
            if (string.Equals(old.GetNameInfo(X509NameType.SimpleName, false), subjectName, StringComparison.OrdinalIgnoreCase))
            {
              store.Remove(old);
            }
          }
          store.Add(cert);
        }
      }
    }
    finally
    {
      Semaphore.Release();
    }
  }

  public static async Task<string?> ReadStringFromCertificateStoreAsync(string subjectName)
  {
    await Semaphore.WaitAsync();
    try
    {
      using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadOnly))
      {
        store.Open(OpenFlags.ReadOnly);
        // FindBySubjectName matches any subject containing the name; only this subject counts,
        // newest first.
        var certs = store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false)
          .Where(c => string.Equals(c.GetNameInfo(X509NameType.SimpleName, false), subjectName, StringComparison.OrdinalIgnoreCase))
          .OrderByDescending(c => c.NotBefore).ToList();
        if (certs.Count == 0)
        {
          return null;
        }

        // Only the newest certificate is checked; if it lacks the extension the result is null
        // even when an older one has it.
        var subjectExtension = certs[0].Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid?.Value == "1.2.3.4.5.6.7.8.1");
        if (subjectExtension == null)
        {
          return null;
        }

        var dataBytes = subjectExtension.RawData;
        return Encoding.UTF8.GetString(dataBytes);
      }
    }
    finally
    {
      Semaphore.Release();
    }
  }
}
