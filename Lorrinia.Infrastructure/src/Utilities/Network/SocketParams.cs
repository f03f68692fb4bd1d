namespace Lorrinia.Infrastructure.Utilities.Network;

/// <summary>
/// What the server socket is dialled with: its URL and the device and user it belongs to.
/// </summary>
public record SocketParams(string Url, string? DeviceSerial, string? UserId);
