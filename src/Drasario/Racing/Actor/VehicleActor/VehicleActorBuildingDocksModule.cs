/*
 * Concrete vehicle actor module whose lifecycle and notification methods all have empty bodies, so
 * it holds no state and activating, deactivating or deleting it has no effect. Only the four
 * notification hooks are virtual.
 */
using Drasario.Common;
using Drasario.Game.Actor;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorBuildingDocksModule : IActorModule, IDeletable
    {
        public virtual void OnModuleAdded(IActorModule addedModule) { }
        public virtual void OnModuleRemoved(IActorModule removedModule) { }
        public virtual void OnModuleAttached() {}
        public virtual void OnModuleDetached() {}

        public void Delete()
        {
            
        }

        public void Deactivate()
        {
            
        }

        public void Activate()
        {
            
        }
    }
}
