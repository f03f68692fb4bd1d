/*
 * Declares a releasable DNS service whose only member is a synchronous Initialize call.
 */
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Models.Network;

namespace Lorrinia.Entities.Services;

public interface IVpnDnsService: IReleasable
{
    void Initialize();
}
