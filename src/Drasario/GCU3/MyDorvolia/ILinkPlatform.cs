/*
 * An internal, disposable source of a login request that is built asynchronously for linking.
 */
using System;
using System.Threading.Tasks;
using Drasario.GCU3.Network;

namespace Drasario.GCU3.MyDorvolia
{
    internal interface ILinkPlatform : IDisposable
    {
        Task<ILoginRequest> GetLinkingRequestDTO();
    }
}
