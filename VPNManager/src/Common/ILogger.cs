/*
 * Logging sink the VPN clients write through; fileName may be null.
 */
namespace VPNManager.Common
{
    public interface ILogger
    {
        void Log(string message, string? fileName = null);
    }
}
