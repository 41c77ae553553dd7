/*
 * Process-wide registry of live Dynamics objects. It keeps a list for iteration and a dictionary
 * keyed by each object's ECS entity for lookup. TryAddDynamics and TryRemoveDynamics change both
 * collections together, then raise AddRemoveDynamicsEventHandler with true for an add and false
 * for a remove. The class also holds the gravity vector and a part-breaking switch.
 */
using System.Collections.Generic;
using Drasario.Common;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    [StaticConstructor]
    public sealed class DynamicsSingleton : TrueSingleton<DynamicsSingleton>
    {
        private List<Dynamics> _dynamicsList = new List<Dynamics>();
        public List<Dynamics> DynamicsList => _dynamicsList;
        public int DynamicsCount => _dynamicsList.Count;

        /// <summary>
        /// Mirrors _dynamicsList, so it must be changed together with the list for lookups and
        /// iteration to agree.
        /// </summary>
        private Dictionary<Entity, Dynamics> _dynamicsByEnity = new Dictionary<Entity, Dynamics>();
        /// <summary>
        /// Returns null for an entity that was never added or has been removed.
        /// </summary>
        public Dynamics GetDynamicsByEntity(Entity entity)
        {
            Dynamics dynamics = null;
            if (_dynamicsByEnity.TryGetValue(entity, out dynamics)) 
            {
                return dynamics;
            }
            
            return null;
        }

        public static readonly Vector3 GRAVITY = new Vector3(0, -9.81f, 0);

        private bool _isPartBreakingDisabled = false;
        public bool IsPartBreakingDisabled
        {
            get
            {
                return _isPartBreakingDisabled;
            }
            set
            {
                _isPartBreakingDisabled = value;
            }
        }

        private System.Action<Dynamics, bool> _addRemoveDynamicsEventHandler;
        public event System.Action<Dynamics, bool> AddRemoveDynamicsEventHandler
        {
            add
            {
                // Removing before adding means a handler subscribed twice still runs once per
                // event.
                _addRemoveDynamicsEventHandler -= value;
                _addRemoveDynamicsEventHandler += value;
            }
            remove
            {
                _addRemoveDynamicsEventHandler -= value;
            }
        }

        internal bool TryAddDynamics(Dynamics dynamics)
        {
            // Duplicates are found by list membership. Dictionary.Add below throws if EntityECS is
            // already a key, so each registered Dynamics needs its own entity.
            if (dynamics == null || _dynamicsList.Contains(dynamics))
            {
                return false;
            }
            
            _dynamicsList.Add(dynamics);
            _dynamicsByEnity.Add(dynamics.EntityECS, dynamics);
            
            _addRemoveDynamicsEventHandler?.Invoke(dynamics, true);
            
            return true;
        }
        
        internal bool TryRemoveDynamics(Dynamics dynamics)
        {
            // The key is read at removal time, so EntityECS must be unchanged since the add. An
            // object that was never added changes nothing, yet the event is still raised with
            // false and true is returned.
            _dynamicsByEnity.Remove(dynamics.EntityECS);
            _dynamicsList.Remove(dynamics);
            
            _addRemoveDynamicsEventHandler?.Invoke(dynamics, false);
            
            return true;
        }
    }
}
