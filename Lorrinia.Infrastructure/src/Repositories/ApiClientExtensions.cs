using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.Infrastructure.Repositories;

internal static class ApiClientExtensions
{
    /// <summary>
    /// Sends the request as the signed-in user of the given workspace.
    /// </summary>
    internal static IApiClient As(this IApiClient client, SignInContext context) =>
        client.WithAuthorizationToken(context.AccessToken).WithHeader("Workspace", context.Workspace);

    /// <summary>
    /// The trimmed text body of a successful response; null on failure or when nothing answered.
    /// </summary>
    internal static async Task<string?> SendForTextAsync(this IApiClient client, CancellationToken? cancellationToken = null)
    {
        try
        {
            using var response = await client.SendAsync(cancellationToken);
            return response.IsSuccessStatusCode ? (await JsonDeserializer.DeserializeToStringAsync(response))?.Trim() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the request was answered with success; false when nothing answered.
    /// </summary>
    internal static async Task<bool> SendForSuccessAsync(this IApiClient client, CancellationToken? cancellationToken = null)
    {
        try
        {
            using var response = await client.SendAsync(cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
