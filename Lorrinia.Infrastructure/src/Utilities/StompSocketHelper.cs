using System.Collections.Generic;
using System.Text;

namespace Lorrinia.Infrastructure.Utilities
{
    public static class StompSocketHelper
    {
        // SockJS wraps JSON values in a message frame, so the inner STOMP frame
        // needs escaping on top of its own protocol escaping (\n and the NUL
        // terminator); centralising the escaping keeps it consistent.
        public static string BuildStompConnectFrame(string serial)
        {
            var headers = new Dictionary<string, string>
            {
                { "accept-version", "1.1,1.2" },
                { "heart-beat", "0,0" },
                { "deviceSerial", serial }
            };
            return BuildStompFrame("CONNECT", headers);
        }

        public static string BuildStompSubscribeFrame(string destination, string serial, string subscriptionId)
        {
            var headers = new Dictionary<string, string>
            {
                { "destination", destination },
                { "deviceSerial", serial },
                { "id", subscriptionId },
                { "ack", "auto" }
            };
            return BuildStompFrame("SUBSCRIBE", headers);
        }

        /// <summary>
        /// Headers are written in dictionary enumeration order, and keys and values are not
        /// escaped, so a value containing a newline or colon breaks the frame.
        /// </summary>
        public static string BuildStompFrame(string command, Dictionary<string, string> headers)
        {
            var frameBuilder = new StringBuilder();
            frameBuilder.Append(command);

            foreach (var header in headers)
            {
                frameBuilder.Append("\n");
                frameBuilder.Append(header.Key);
                frameBuilder.Append(":");
                frameBuilder.Append(header.Value);
            }

            // A blank line ends the headers; the frame has no body and ends with the NUL
            // terminator.
            frameBuilder.Append("\n\n");
            frameBuilder.Append("\0");

            // SockJS JSON body: escape the frame once more so its newlines and NUL
            // terminator survive the client's JSON.parse.
            return "[\"" + JsonEscape(frameBuilder.ToString()) + "\"]";
        }

        public static string JsonEscape(string str)
        {
            // Quotes and backslashes are not escaped, so header values containing them produce
            // invalid JSON.
            return str.Replace("\n", "\\n").Replace("\r", "\\r").Replace("\0", "\\u0000");
        }
    }
}
