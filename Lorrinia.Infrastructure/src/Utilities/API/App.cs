using Lorrinia.Infrastructure.Constants;

namespace Lorrinia.Infrastructure.Utilities.API;

/// <summary>
/// The base URLs the client dials. They come from ApplicationConstants unless the environment
/// variable LORRINIA_BACKEND names another backend (e.g. http://127.0.0.1:5080), which then
/// serves the API, the socket (ws:// or wss://), and the sign-in and sign-up pages.
/// </summary>
public static class App
{
    public const string BackendVariable = "LORRINIA_BACKEND";

    private static string? Backend => Environment.GetEnvironmentVariable(BackendVariable)?.TrimEnd('/') is { Length: > 0 } url ? url : null;

    public static string URLsApi => Backend ?? ApplicationConstants.ApiDomain;

    public static string URLsSocket => Backend is { } url
        ? (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + url[8..] : "ws://" + url[7..])
        : ApplicationConstants.SocketUrl;

    public static string SignInLink => Backend is { } url ? url + "/sign-in/workspace?redirectUrl=Lorrinia" : ApplicationConstants.SignInLink;

    public static string SignUpLink => Backend is { } url ? url + "/sign-up" : ApplicationConstants.SignUpLink;
}
