/*
 * Recycles instances of a prefab component. GetOrCreateItem hands out a queued instance or
 * instantiates a new one, and records it in _instances; ReturnInstancesToPool deactivates every
 * handed-out instance and queues it for reuse. Delete destroys the GameObjects in both collections
 * and nulls the fields, so no other member may be called afterwards.
 */
using System.Collections.Generic;
using Object = UnityEngine.Object;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class ComponentPool<T_Component> : IDeletable where T_Component : MonoBehaviour
    {
        /// <summary>
        /// Holds the instances handed out since the last return. Delete skips entries that are
        /// already destroyed by using Unity's overloaded null comparison.
        /// </summary>
        private List<T_Component> _instances = null;
        private Queue<T_Component> _pool = null;
        private T_Component _componentPrefab = null;

        public IReadOnlyList<T_Component> Instances => _instances;

        public ComponentPool(T_Component componentPrefab)
        {
            _instances = new List<T_Component>();
            _pool = new Queue<T_Component>();
            _componentPrefab = componentPrefab;
        }

        public void Delete()
        {
            if (_instances != null)
            {
                foreach (var instance in _instances)
                {
                    if (instance != null && instance.gameObject != null)
                    {
                        Object.Destroy(instance.gameObject);
                    }
                }

                _instances.Clear();
                _instances = null;
            }

            if (_pool != null)
            {
                foreach (var pooledInstance in _pool)
                {
                    if (pooledInstance != null && pooledInstance.gameObject != null)
                    {
                        Object.Destroy(pooledInstance.gameObject);
                    }
                }

                _pool.Clear();
                _pool = null;
            }

            _componentPrefab = null;
        }

        public T_Component GetOrCreateItem()
        {
            T_Component component;
            if (_pool.Count > 0)
            {
                // A reused instance comes back still inactive, as ReturnInstancesToPool left it; a
                // fresh one keeps the prefab's active state.
                component = _pool.Dequeue();
            }
            else
            {
                // Instantiated without a parent, so the caller places it in the hierarchy.
                component = Object.Instantiate(_componentPrefab);
            }

            _instances.Add(component);

            return component;
        }

        public void ReturnInstancesToPool()
        {
            foreach (var instance in _instances)
            {
                instance.gameObject.SetActive(false);
                _pool.Enqueue(instance);
            }

            _instances.Clear();
        }
    }
}
