using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Lorrinia.Infrastructure.Utilities;

/// <summary>
/// Authenticode checks through the native wintrust api, for a file that the app runs elevated.
/// </summary>
public static class SignatureUtility
{
  private const uint WTD_UI_NONE = 2;
  private const uint WTD_REVOKE_NONE = 0;
  private const uint WTD_CHOICE_FILE = 1;
  private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

  /// <summary>
  /// Whether the file's signature is valid and its signer has the subject of the running program's signer.
  /// A file or program without a signature throws.
  /// </summary>
  public static bool IsSignedByThisPublisher(string filePath)
  {
    var fileInfo = new WINTRUST_FILE_INFO
    {
      cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
      pcwszFilePath = filePath
    };
    var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
    try
    {
      Marshal.StructureToPtr(fileInfo, pFile, false);
      var data = new WINTRUST_DATA
      {
        cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
        dwUIChoice = WTD_UI_NONE,
        fdwRevocationChecks = WTD_REVOKE_NONE,
        dwUnionChoice = WTD_CHOICE_FILE,
        pFile = pFile
      };

      // Zero means the signature is valid, the file unchanged since signing and the chain trusted.
      if (WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) != 0)
        return false;
    }
    finally
    {
      Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
      Marshal.FreeHGlobal(pFile);
    }

    // X509CertificateLoader has no counterpart for reading the signer of a signed file.
#pragma warning disable SYSLIB0057
    using var signer = X509Certificate.CreateFromSignedFile(filePath);
    using var publisher = X509Certificate.CreateFromSignedFile(Environment.ProcessPath!);
#pragma warning restore SYSLIB0057
    return signer.Subject == publisher.Subject;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct WINTRUST_FILE_INFO
  {
    public uint cbStruct;
    public string pcwszFilePath;
    public IntPtr hFile;
    public IntPtr pgKnownSubject;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct WINTRUST_DATA
  {
    public uint cbStruct;
    public IntPtr pPolicyCallbackData;
    public IntPtr pSIPClientData;
    public uint dwUIChoice;
    public uint fdwRevocationChecks;
    public uint dwUnionChoice;
    public IntPtr pFile;
    public uint dwStateAction;
    public IntPtr hWVTStateData;
    public IntPtr pwszURLReference;
    public uint dwProvFlags;
    public uint dwUIContext;
    public IntPtr pSignatureSettings;
  }

  [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
  private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);
}
