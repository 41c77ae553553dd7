/*
 * Base behaviour for components that react when actors enter or leave a set of physics triggers.
 * Start registers the component with the trigger event manager for each assigned trigger, and
 * OnDestroy unregisters it. Each enter or exit entity is mapped to an actor through the vehicle
 * dynamics list, optionally filtered to player-controlled vehicles, then counted per actor.
 * Derived classes receive _OnTriggerEnter only on an actor's first counted entry, and
 * _OnTriggerExit only when its last counted exit brings the count to zero.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3.Game
{
    /// <summary>
    /// Generic trigger event
    /// </summary>
    public abstract class IGenericTriggerEvent : MonoBehaviour, ITriggerEnterEventObserver, ITriggerExitEventObserver
    {
        [SerializeField]
        private List<TriggerAuthoring> _triggers;
        /// <summary>
        /// When true, vehicles not driven by the player are ignored; actors that are not vehicles
        /// still pass.
        /// </summary>
        [SerializeField]
        private bool _handlePlayerOnly = true;

        /// <summary>
        /// Number of listed triggers an actor is currently inside; it is created in Start, so
        /// trigger callbacks rely on Start having run.
        /// </summary>
        private Dictionary<IActor, int> _refCount;
        
        /// <summary>
        /// On Trigger Enter callback called for every actor using reference counting
        /// </summary>
        /// <param name="actor">The actor that entered the trigger</param>
        protected abstract void _OnTriggerEnter(IActor actor);

        /// <summary>
        /// On Trigger Exit callback called for every actor using reference counting
        /// </summary>
        /// <param name="actor">The actor that exited the trigger</param>
        protected abstract void _OnTriggerExit(IActor actor);

        // MonoBehavior ---------------------------------------------

        protected virtual void Start()
        {
            if(_triggers == null)
            {
                IDrasarioLogger.LogError<GCU3Tags>(GetType().Name, "At least one TriggerAuthoring is required to use IGenericTriggerEvent.", null);
            }
            if(TriggerEventManager.HasInstance)
            {
                // Each non-null trigger gets both an enter and an exit registration, matching the
                // unregistration in OnDestroy; null entries are skipped.
                foreach(TriggerAuthoring t in _triggers)
                {
                    if(t == null)
                    {
                        continue;
                    }

                    TriggerEventManager.Instance.RegisterTriggerEnterEventObserver(this, t);
                    TriggerEventManager.Instance.RegisterTriggerExitEventObserver(this, t);
                }
            }
            _refCount = new Dictionary<IActor, int>();
        }

        protected virtual void OnDestroy()
        {
            if(_refCount != null)
            {
                _refCount.Clear();
                _refCount = null;
            }

            if(TriggerEventManager.HasInstance)
            {
                foreach(TriggerAuthoring t in _triggers)
                {
                    if(t == null)
                    {
                        continue;
                    }

                    TriggerEventManager.Instance.UnregisterTriggerEnterEventObserver(this, t);
                    TriggerEventManager.Instance.UnregisterTriggerExitEventObserver(this, t);
                }
            }
        }

        // ITriggerEnterEventObserver ---------------------------
        
        void ITriggerEnterEventObserver.OnTriggerEnter(Unity.Entities.Entity triggererEntity, TriggerAuthoring triggerAuthoring)
        {
            // Entities without a matching Dynamics or IActor are ignored.
            if(!TryGetActorFromEntity(triggererEntity, out IActor actor)) return;

            if(_handlePlayerOnly)
            {
                IVehicleActor vehicleActor = actor as IVehicleActor;
                if(vehicleActor != null && !vehicleActor.IsControlledByPlayer)
                {
                    return;
                }
            }

            // An actor already inside another trigger only bumps its count; for example,
            // overlapping two triggers gives 2 and no second callback.
            if(_refCount.TryGetValue(actor, out int refs))
            {
                _refCount[actor] = refs + 1;
                return;
            }

            _refCount[actor] = 1;
            _OnTriggerEnter(actor);
        }

        void ITriggerExitEventObserver.OnTriggerExit(Unity.Entities.Entity triggererEntity, TriggerAuthoring triggerAuthoring)
        {
            if(!TryGetActorFromEntity(triggererEntity, out IActor actor)) return;

            if(_handlePlayerOnly)
            {
                IVehicleActor vehicleActor = actor as IVehicleActor;
                if(vehicleActor != null && !vehicleActor.IsControlledByPlayer)
                {
                    return;
                }
            }

            // Exits for actors that were never counted, such as those filtered out on entry, are
            // ignored.
            if(!_refCount.TryGetValue(actor, out int refs))
            {
                return;
            }

            // Counting down: from 2 the count becomes 1 and nothing is raised; from 1 the entry is
            // removed and _OnTriggerExit fires.
            if(refs > 1)
            {
                _refCount[actor] = refs - 1;
                return;
            }

            _refCount.Remove(actor);
            _OnTriggerExit(actor);
        }
        
        // Specific methods -------------------------------------
        
        private bool TryGetActorFromEntity(Unity.Entities.Entity entity, out IActor actor)
        {
            Drasario.Vehicle.Dynamics dynamics = null;
            // Linear search over all registered dynamics; the first one whose ECS entity equals
            // the triggerer wins.
            foreach(Drasario.Vehicle.Dynamics tested in Drasario.Vehicle.DynamicsSingleton.Instance.DynamicsList)
            {
                if (tested.EntityECS == entity)
                {
                    dynamics = tested;
                    break;
                }
            }

            if(dynamics == null)
            {
                actor = null;
                return false;
            }

            // The actor may still be null if the Dynamics object has no IActor component, in which
            // case the method returns false.
            actor = dynamics.GetComponent<IActor>();
            return actor != null;
        }
    }
}
