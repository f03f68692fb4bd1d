namespace Lorrinia.Infrastructure.Exceptions;

/// <summary>
/// Windows denied the app access to the Wi-Fi (location) API.
/// </summary>
public class AccessDeniedException : Exception
{
}
