/*
 * Turns a SignInContext into a Base64 token with AES and back, keeping the key as Base64 text in a
 * single Windows Credential Manager entry. Encryption reuses the stored key or creates and saves a
 * new 256-bit one, then prepends a fresh IV to the ciphertext. Decryption splits that IV off
 * again, decrypts and deserializes the JSON, and returns null on any failure. So a token can only
 * be read after an encryption has stored a key and before RemoveTokenKey deletes it.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Lorrinia.Entities.DTOs;
using System.Text.Json;
using CredentialManagement;

namespace Lorrinia.Infrastructure.Utilities;
public static class TokenEncryptionUtility
{
    /// <summary>
    /// The Credential Manager entry "Lorrinia" holds the Base64 AES key; the same target is used by
    /// every method here.
    /// </summary>
    public static bool IsTokenKeyPresent()
    {
        var cred = new Credential { Target = "Lorrinia" }; 
        return cred.Load();
    }

    public static string EncryptSignInContext(SignInContext signInContext)
    {
        try
        {
            string key = ReadSecretKey() ?? GenerateAndSaveSecretKey();

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Convert.FromBase64String(key);
                // A new random IV on each call makes two encryptions of the same context give
                // different tokens; the IV is not secret and travels inside the token.
                aesAlg.GenerateIV();

                using (var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                using (var msEncrypt = new System.IO.MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new System.IO.StreamWriter(csEncrypt))
                        {
                            string serializedContext = JsonSerializer.Serialize(signInContext);
                            swEncrypt.Write(serializedContext);
                        }
                        // The bytes are read only after the writer's using block ends, because
                        // disposing the writer closes the CryptoStream, which writes the final
                        // padded block into the memory stream.
                        byte[] iv = aesAlg.IV;
                        byte[] cipherBytes = msEncrypt.ToArray();
                        // The token is the IV followed by the ciphertext. For example, a 16-byte
                        // IV and 40 bytes of JSON padded to 48 give 64 bytes before Base64.
                        var combinedBytes = new byte[iv.Length + cipherBytes.Length];

                        Buffer.BlockCopy(iv, 0, combinedBytes, 0, iv.Length);
                        Buffer.BlockCopy(cipherBytes, 0, combinedBytes, iv.Length, cipherBytes.Length);

                        return Convert.ToBase64String(combinedBytes);
                    }
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    public static async Task<SignInContext?> DecryptSignInContextAsync(string encryptedToken)
    {
        try
        {
            var secretKey = ReadSecretKey() ?? throw new ArgumentException("Secret key is null");
            byte[] fullCipher = Convert.FromBase64String(encryptedToken);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(secretKey);

                // AES has a 128-bit block, so the first 16 bytes are taken as the IV, matching the
                // layout written by EncryptSignInContext.
                byte[] iv = new byte[aes.BlockSize / 8];
                byte[] cipher = new byte[fullCipher.Length - iv.Length];

                Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
                Buffer.BlockCopy(fullCipher, iv.Length, cipher, 0, cipher.Length);

                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                using (var msDecrypt = new System.IO.MemoryStream(cipher))
                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (var srDecrypt = new System.IO.StreamReader(csDecrypt))
                {
                    string decryptedData = await srDecrypt.ReadToEndAsync();
                    return JsonSerializer.Deserialize<SignInContext>(decryptedData);
                }
            }
        }
        catch (Exception)
        {
            // A missing key, bad Base64, a token shorter than the IV, a padding error from a wrong
            // key, or invalid JSON all end here as null rather than an exception.
            return null;
        }
    }
    public static void RemoveTokenKey()
    {
        var cred = new Credential { Target = "Lorrinia" };
        // Once the key is gone, every token issued before cannot be decrypted and decryption
        // returns null.
        cred.Delete();
    }

    private static string? ReadSecretKey()
    {
        var cred = new Credential { Target = "Lorrinia" };
        if (cred.Load())
        {
            // Password holds the Base64 key text, which callers decode with
            // Convert.FromBase64String.
            return cred.Password;
        }
        return null;
    }

    private static string GenerateAndSaveSecretKey()
    {
        string newKey = GenerateBase64SecretKey();
        SaveKeyToCredentialManager(newKey);
        return newKey;
    }
    /// <summary>
    /// The default of 32 random bytes encodes to 44 Base64 characters and serves as an AES-256 key.
    /// </summary>
    private static string GenerateBase64SecretKey(int keySizeInBytes = 32) // 32 bytes = 256 bits
    {
        using (var rng = new RNGCryptoServiceProvider())
        {
            byte[] key = new byte[keySizeInBytes];
            rng.GetBytes(key);

            // Convert to Base64 string
            string base64Key = Convert.ToBase64String(key);

            SaveKeyToCredentialManager(base64Key);

            return base64Key;
        }
    }

    private static void SaveKeyToCredentialManager(string base64Key)
    {
        // Username is set to the current Windows user name, while lookups go only by Target.
        var cred = new Credential
        {
            Target = "Lorrinia",
            Username = System.Environment.UserName,
            Password = base64Key,
            PersistanceType = PersistanceType.LocalComputer
        };
        cred.Save();
    }
}
