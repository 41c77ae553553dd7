/*
 * Process-wide registry of Dynamics objects that keeps them in insertion order in a list and, for
 * those with a non-null ECS entity, also maps them by entity. TryAddDynamics and TryRemoveDynamics
 * keep both collections in step and raise the add/remove event with true or false. The entity-map
 * methods are separate so a Dynamics can be mapped or unmapped on its own.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Unity.Entities;

namespace Drasario.Physics.Dynamics
{
    [StaticConstructor]
    public sealed class DynamicsSingleton : TrueSingleton<DynamicsSingleton>
    {
        private List<Dynamics> _dynamicsList = new List<Dynamics>();
        private Dictionary<Entity, Dynamics> _dynamicsByEntity = new Dictionary<Entity, Dynamics>();

        public int DynamicsCount => _dynamicsList.Count;

        private Action<Dynamics, bool> _addRemoveDynamicsEventHandler;
        /// <summary>
        /// Adding first removes the same delegate, so a handler subscribed twice is still called
        /// once per event.
        /// </summary>
        public event Action<Dynamics, bool> AddRemoveDynamicsEventHandler
        {
            add
            {
                _addRemoveDynamicsEventHandler -= value;
                _addRemoveDynamicsEventHandler += value;
            }
            remove
            {
                _addRemoveDynamicsEventHandler -= value;
            }
        }

        /// <summary>
        /// Returns null for an entity that was never mapped or has been unmapped.
        /// </summary>
        public Dynamics GetDynamicsByEntity(Entity entity)
        {
            Dynamics result = null;
            if (_dynamicsByEntity.TryGetValue(entity, out result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        #region INTERNAL_API_REGISTRATION

        /// <summary>
        /// The index is a position in insertion order; removals shift later entries down, and an
        /// index outside 0 to DynamicsCount - 1 throws.
        /// </summary>
        internal Dynamics GetDynamicsByIndex(int entityIndex)
        {
            return _dynamicsList[entityIndex];
        }

        /// <summary>
        /// Rejects null and objects already in the list; a Dynamics whose EntityECS is Entity.Null
        /// joins the list but not the entity map.
        /// </summary>
        internal bool TryAddDynamics(Dynamics dynamics)
        {
            if (dynamics == null || _dynamicsList.Contains(dynamics))
            {
                return false;
            }

            _dynamicsList.Add(dynamics);

            if (dynamics.EntityECS != Entity.Null)
            {
                TryAddDynamicsEntity(dynamics);
            }

            _addRemoveDynamicsEventHandler?.Invoke(dynamics, true);

            return true;
        }

        /// <summary>
        /// Returns false, with no event, when the object was not registered.
        /// </summary>
        internal bool TryRemoveDynamics(Dynamics dynamics)
        {
            bool res = _dynamicsList.Remove(dynamics);
            if (!res)
            {
                return false;
            }

            if (dynamics.EntityECS != Entity.Null)
            {
                TryRemoveDynamicsEntity(dynamics);
            }

            _addRemoveDynamicsEventHandler?.Invoke(dynamics, false);

            return true;
        }

        /// <summary>
        /// A second Dynamics with an already mapped entity is logged and refused, and the existing
        /// mapping stays.
        /// </summary>
        internal bool TryAddDynamicsEntity(Dynamics dynamics)
        {
            if(!_dynamicsByEntity.ContainsKey(dynamics.EntityECS))
            {
                _dynamicsByEntity.Add(dynamics.EntityECS, dynamics);
                return true;
            }
            else
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>(
                    $"Entity {dynamics.EntityECS} has already been added in the {nameof(_dynamicsByEntity)} dictionnary");

                return false;
            }
        }
        /// <summary>
        /// Unmapping uses the object's current EntityECS; if no entry exists under it, the call
        /// logs and returns false.
        /// </summary>
        internal bool TryRemoveDynamicsEntity(Dynamics dynamics)
        {
            if (_dynamicsByEntity.ContainsKey(dynamics.EntityECS))
            {
                _dynamicsByEntity.Remove(dynamics.EntityECS);
                return true;
            }
            else
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>(
                    $"Entity {dynamics.EntityECS} has already been removed from the {nameof(_dynamicsByEntity)} dictionnary");

                return false;
            }
        }

        #endregion INTERNAL_API_REGISTRATION
    }
}
