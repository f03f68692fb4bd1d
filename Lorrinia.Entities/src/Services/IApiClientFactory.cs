/*
 * Creates IApiClient instances; each is IDisposable, so the caller must dispose it.
 */
namespace Lorrinia.Entities.Services
{
    public interface IApiClientFactory
    {
        IApiClient Create();
    }
}
