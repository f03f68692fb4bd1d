/*
 * Thrown by OpenVpnClient.Connect when openvpn.exe fails to start; it wraps the cause.
 */
namespace VPNManager.OpenVpn.Exceptions
{
    public class OpenVpnException : Exception
    {
        public OpenVpnException(string message, Exception? innerException = null) : base(message, innerException) { }
    }
}
