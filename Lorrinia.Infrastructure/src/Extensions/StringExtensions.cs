using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorrinia.Infrastructure.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// The IPv4 address of a WireGuard config's "Address = a.b.c.d/nn" line, without the prefix
    /// length; null when there is none.
    /// </summary>
    public static string? ParseIpAddress(this string config)
    {
        var match = Regex.Match(config, @"^\s*Address\s*=\s*(?:[^,\r\n]*,\s*)*?(\d{1,3}(?:\.\d{1,3}){3})(?:/\d+)?", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The device id sent to the server in place of the hardware serial: the upper-case hex
    /// SHA-256 of the trimmed serial, so the same device always gets the same id.
    /// </summary>
    public static string SerialEncode(this string serial)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serial.Trim())));
    }
}
