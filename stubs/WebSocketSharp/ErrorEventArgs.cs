// Stand-in replacement for the websocket-sharp library's client, with only the members Lorrinia calls:
// a failure of the connection or of an event handler.
namespace WebSocketSharp
{
    public class ErrorEventArgs : EventArgs
    {
        internal ErrorEventArgs(string message, Exception? exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        /// <summary>The exception behind the error, if any.</summary>
        public Exception? Exception { get; }
    }
}
