/*
 * Deletable builder whose single method returns an asynchronous operation that creates an
 * instance.
 */
using Drasario.Common;

namespace Drasario.Game.Actor
{
    public interface IActorBuilder : IDeletable
    {
        IAsyncOperation CreateInstanceAsyncOperation();
    }
}
