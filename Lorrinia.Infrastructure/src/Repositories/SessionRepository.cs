/*
 * Records a VPN connection with the backend as the signed-in user of the workspace. Initialize
 * must store the factory before CreateSessionAsync runs. The call's outcome is not returned.
 */
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.DTOs.Sessions;
using Lorrinia.Entities.Services;

namespace Lorrinia.Infrastructure.Repositories;

public static class SessionRepository
{
    private static IApiClientFactory _factory = null!;

    public static void Initialize(IApiClientFactory factory) => _factory = factory;

    /// <summary>
    /// Records a new VPN connection.
    /// </summary>
    public static async Task CreateSessionAsync(SignInContext context, CreateSessionContext session, CancellationToken cancellationToken)
    {
        using var client = _factory.Create();
        await client.Post("/sessions").As(context).WithJsonBody(session).SendForSuccessAsync(cancellationToken);
    }
}
