using System.Net.Sockets;

namespace VPNManager.Common.Utils
{
    public static class SocketExtensions
    {
        // Connected and not closed by the peer: a readable socket with nothing to read has been closed.
        public static bool IsRunning(this Socket? socket)
        {
            try
            {
                return socket != null && socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch
            {
                return false;
            }
        }
    }
}
