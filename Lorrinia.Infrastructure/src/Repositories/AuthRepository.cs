using System.Net.Http;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Auth;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Utilities;

namespace Lorrinia.Infrastructure.Repositories;

public static class AuthRepository
{
    private static IApiClientFactory _factory = null!;

    public static void Initialize(IApiClientFactory factory) => _factory = factory;

    /// <summary>
    /// Exchanges the refresh token for a new token pair, stored into the context. A backend that
    /// can't be reached is told apart from one that refuses the token.
    /// </summary>
    public static async Task<RefreshTokenResult> RefreshTokenAsync(SignInContext context)
    {
        try
        {
            using var client = _factory.Create();
            using var response = await client.Post("/auth/refresh").WithJsonBody(new { refreshToken = context.RefreshToken }).SendAsync();
            if (!response.IsSuccessStatusCode)
                return RefreshTokenResult.Failed;

            var tokens = await JsonDeserializer.DeserializeAsync<SignInContext>(response);
            if (string.IsNullOrEmpty(tokens?.AccessToken))
                return RefreshTokenResult.Failed;

            context.AccessToken = tokens.AccessToken;
            context.RefreshToken = tokens.RefreshToken;
            return RefreshTokenResult.Success;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return RefreshTokenResult.NetworkUnavailable;
        }
    }

    /// <summary>
    /// The user's configuration as the workspace admin set it; null on failure.
    /// </summary>
    public static async Task<UserConfigResponse?> GetUserConfigAsync(SignInContext context)
    {
        using var client = _factory.Create();
        return await client.Get("/users/me/config").As(context).SendAsync<UserConfigResponse>();
    }

    /// <summary>
    /// Tells the backend this device signed out, which revokes the token.
    /// </summary>
    public static async Task<bool> SignOutDeviceAsync(SignInContext context)
    {
        using var client = _factory.Create();
        return await client.Post("/auth/sign-out").As(context).SendForSuccessAsync();
    }

    /// <summary>
    /// Checks the code the sign-out and quit dialog asks for when the admin disabled sign-out.
    /// </summary>
    public static async Task<bool> VerifySignOutCodeAsync(SignInContext context, string code)
    {
        using var client = _factory.Create();
        return await client.Post("/auth/sign-out-code").As(context).WithJsonBody(new { code }).SendForSuccessAsync();
    }
}
