/*
 * Keeps an ordered list of resource handlers for a vehicle actor, so callers can register each
 * handler once, look one up by type and ask all of them to preload assets. Delete deletes every
 * handler and then drops the list. The add, remove, lookup and preload methods use the list
 * without a null check, so they are not to be called after Delete.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Actor;

namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorResourcesModule : IActorModule, IDeletable
    {
        private List<IVehicleActorResourcesHandler> _handlers;

        public abstract void Deactivate();
        public abstract void Activate();

        
        public IVehicleActorResourcesModule()
        {
            _handlers = new List<IVehicleActorResourcesHandler>();
        }

        public virtual void Delete() 
        {
            if (_handlers != null)
            {
                int count = _handlers.Count;
                for (int i = 0; i < count; i++)
                {
                    _handlers[i].Delete();
                }
                    
                _handlers.Clear();
                _handlers = null;
            }
        }
        
        public virtual void OnModuleAdded(IActorModule addedModule) { }
        public virtual void OnModuleRemoved(IActorModule removedModule) { }
        public virtual void OnModuleAttached() {}
        public virtual void OnModuleDetached() {}
        
        
        public void AddResourcesHandler(IVehicleActorResourcesHandler resourcesHandler)
        {
            // Null and already-registered handlers are ignored, so the list holds no duplicates
            // and lookups follow registration order.
            if (resourcesHandler != null && !_handlers.Contains(resourcesHandler))
            {
                _handlers.Add(resourcesHandler);
            }
        }

        public void RemoveResourcesHandler(IVehicleActorResourcesHandler resourcesHandler)
        {
            if (resourcesHandler != null)
            {
                _handlers.Remove(resourcesHandler);
            }
        }

        /// <summary>
        /// Returns the earliest-registered handler for which the as cast to T succeeds, which
        /// includes subclasses of T; if none matches, the out value is null and the result is
        /// false.
        /// </summary>
        public bool TryGetFirstResourcesHandler<T>(out T resourcesHandler) where T : IVehicleActorResourcesHandler
        {
            int count = _handlers.Count;
            for (int i = 0; i < count; i++)
            {
                resourcesHandler = _handlers[i] as T;

                if (resourcesHandler != null)
                {
                    return true;
                }
            }
            
            resourcesHandler = null;
            return false;
        }

        public void PreloadResources() 
        {
            int count = _handlers.Count;
            for (int i = 0; i < count; i++)
            {
                _handlers[i].PreloadAllAssets();
            }
        }
    }
}
