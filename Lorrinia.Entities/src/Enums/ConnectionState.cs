/*
 * Connection states; Disconnected is zero and so the default.
 */
namespace Lorrinia.Entities.Enums
{
    public enum ConnectionState
    {
        Disconnected,
        Connected,
        Connecting,
        Disconnecting
    }
}
