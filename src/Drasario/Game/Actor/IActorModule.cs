/*
 * Actor module contract: activation hooks, plus the callbacks IActor invokes on attach and detach
 * and when sibling modules are added or removed.
 */
using Drasario.Common;

namespace Drasario.Game.Actor
{
    public interface IActorModule : IDeletable
    {
        void Deactivate();
        void Activate();

        void OnModuleAdded(IActorModule addedModule);
        void OnModuleRemoved(IActorModule removedModule);

        void OnModuleAttached();
        void OnModuleDetached();
    }
}
