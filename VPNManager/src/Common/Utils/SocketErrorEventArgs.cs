namespace VPNManager.Common.Utils
{
    // Sent as a SocketMessage value, so it holds only plain properties.
    public class SocketErrorEventArgs : EventArgs
    {
        public string Message { get; set; }

        public SocketErrorEventArgs(string message)
        {
            Message = message;
        }
    }
}
