/*
 * Seals log data with AES-GCM into text records that carry the key's fingerprint, and opens them
 * again. KeyForEmail picks the key, which is the anonymous key for an empty email. Seal prefixes
 * the record with Fingerprint(key) unless given a fingerprint. OpenRecord looks the prefix up in a
 * dictionary the caller builds, so that dictionary's keys must be the fingerprints used when
 * sealing. SealedDocument puts one record under the Header line.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lorrinia.Infrastructure.Utilities;

/// <summary>
/// Envelope encryption for the diagnostic logs: AES-256-GCM records tagged with an
/// 8-hex-digit key fingerprint.
/// </summary>
public static class LogCrypto
{
  /// <summary>
  /// Records hold nonce, ciphertext and tag in that order, so a valid blob is at least 12 + 16 = 28
  /// bytes.
  /// </summary>
  private const int NonceSize = 12;
  private const int TagSize = 16;
  private const string AnonymousKeySeed = "lorrinia-macos-preauth";
  public const string Header = "#VPL1";                // new-format magic
  public const string LegacyHeader = "#LORRINIA-LOG v1 aes-256-gcm";

  /// <summary>Per-user key derived from the normalized email; an empty email yields the anonymous key.</summary>
  public static byte[] KeyForEmail(string email)
  {
    var normalized = (email ?? string.Empty).Trim().ToLowerInvariant();
    if (normalized.Length == 0)
    {
      return AnonymousKey;
    }

    var input = Encoding.UTF8.GetBytes(normalized);
    // An odd length gets one zero byte appended so the two halves are equal in length.
    if (input.Length % 2 != 0)
    {
      var padded = new byte[input.Length + 1];
      Buffer.BlockCopy(input, 0, padded, 0, input.Length);
      input = padded;
    }

    // Example for "abc": it is padded to [a,b,c,0] and half is 2, so the six scrambled bytes are
    // [a^c, b^0, 0, c, b, a]. That is the XOR of the two halves followed by the input reversed,
    // which is then hashed to 32 bytes.
    var half = input.Length / 2;
    var scrambled = new byte[half + input.Length];
    for (var i = 0; i < half; i++)
    {
      scrambled[i] = (byte)(input[i] ^ input[half + i]);
    }
    for (var i = 0; i < input.Length; i++)
    {
      scrambled[half + i] = input[input.Length - 1 - i];
    }
    return System.Security.Cryptography.SHA256.HashData(scrambled);
  }

  /// <summary>
  /// Takes the first 4 hash bytes as 8 lowercase hex digits, so two different keys can in principle
  /// share a fingerprint.
  /// </summary>
  public static string Fingerprint(byte[] key) =>
    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(key), 0, 4).ToLowerInvariant();

  /// <summary>"&lt;fp&gt;:&lt;base64(nonce+ct+tag)&gt;"</summary>
  public static string? Seal(byte[] data, byte[] key, string? fingerprint = null)
  {
    try
    {
      // A fresh random nonce on each call keeps a key from reusing a nonce, which GCM requires.
      var nonce = RandomNumberGenerator.GetBytes(NonceSize);
      var ct = new byte[data.Length];
      var tag = new byte[TagSize];
      using (var aes = new AesGcm(key, TagSize))
      {
        aes.Encrypt(nonce, data, ct, tag);
      }
      var blob = new byte[NonceSize + ct.Length + TagSize];
      Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
      Buffer.BlockCopy(ct, 0, blob, NonceSize, ct.Length);
      Buffer.BlockCopy(tag, 0, blob, NonceSize + ct.Length, TagSize);
      // A given fingerprint is written as is; OpenRecord finds the key only if the reader's
      // dictionary uses that same string.
      return $"{fingerprint ?? Fingerprint(key)}:{Convert.ToBase64String(blob)}";
    }
    catch
    {
      // Any exception, such as a key of a length AES rejects, yields null.
      return null;
    }
  }

  public static string? Seal(string text, byte[] key, string? fingerprint = null) =>
    Seal(Encoding.UTF8.GetBytes(text), key, fingerprint);

  /// <summary>Opens a "&lt;fp&gt;:&lt;base64&gt;" record with the key whose fingerprint matches.</summary>
  public static byte[]? OpenRecord(string record, IReadOnlyDictionary<string, byte[]> keys)
  {
    var separator = record.IndexOf(':');
    // No colon or an unknown fingerprint returns null before any decoding.
    if (separator < 0 || !keys.TryGetValue(record[..separator], out var key))
    {
      return null;
    }

    try
    {
      var blob = Convert.FromBase64String(record[(separator + 1)..]);
      if (blob.Length < NonceSize + TagSize)
      {
        return null;
      }
      var nonce = blob[..NonceSize];
      var bodyLength = blob.Length - NonceSize - TagSize;
      var ct = new byte[bodyLength];
      var tag = new byte[TagSize];
      Buffer.BlockCopy(blob, NonceSize, ct, 0, bodyLength);
      Buffer.BlockCopy(blob, NonceSize + bodyLength, tag, 0, TagSize);

      var plain = new byte[bodyLength];
      using (var aes = new AesGcm(key, TagSize))
      {
        // Decrypt throws when the tag does not verify, whether from a wrong key or changed bytes,
        // and the catch turns that into null.
        aes.Decrypt(nonce, ct, tag, plain);
      }
      return plain;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>"#VPL1" + envelope + "\n". Null if sealing failed.</summary>
  public static byte[]? SealedDocument(byte[] data, byte[] key) =>
    Seal(data, key) is { } record ? Encoding.UTF8.GetBytes(Header + "\n" + record + "\n") : null;

  /// <summary>Deterministic pre-login key.</summary>
  public static byte[] AnonymousKey { get; } = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(AnonymousKeySeed));
}
