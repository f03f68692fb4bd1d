/*
 * Carries the in and out byte counters that OpenVpnClient reads from openvpn's BYTECOUNT
 * management lines.
 */
namespace VPNManager.Common.Utils
{
    public class BytesResponseEventArgs : EventArgs
    {
        public ulong BytesIn { get; set; }
        public ulong BytesOut { get; set; }

        public BytesResponseEventArgs(ulong bytesIn, ulong bytesOut)
        {
            BytesIn = bytesIn;
            BytesOut = bytesOut;
        }
    }
}
