/*
 * Awaitable counterpart of IReleasable, with a single ReleaseAsync method.
 */
using System.Threading.Tasks;

namespace Lorrinia.Entities.Interfaces
{
    public interface IAsyncReleasable
    {
        public Task ReleaseAsync();
    }
}
