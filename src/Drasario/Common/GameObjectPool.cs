/*
 * Keeps one stack of inactive GameObjects, all built the same way: from the prefab when one is
 * given, otherwise as new objects carrying the optional component types. New pops a stored object,
 * detaches and activates it, or creates a fresh one when the stack is empty. Store deactivates
 * objects and parents them under the container. Store(int) pre-fills the pool, and Clear destroys
 * whatever is still stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    public class GameObjectPool
    {
        private Stack<GameObject> _stack;
        private GameObject _prefab;
        private Transform _container;
        private Type[] _components;

        public GameObjectPool(GameObject prefab, Transform container, int initialBufferSize, Type[] components = null)
        {
            _prefab = prefab;
            _container = container;
            // The initial size only sets the stack capacity; no objects are created until New or
            // Store(int) runs.
            _stack = new Stack<GameObject>(initialBufferSize);
            _components = components;
        }

        public GameObjectPool(Transform container, int initialBufferSize, Type[] components = null)
        {
            _prefab = null;
            _container = container;
            _stack = new Stack<GameObject>(initialBufferSize);
            _components = components;
        }

        public GameObject New()
        {
            GameObject instance;
            if (_stack.Count > 0)
            {
                instance = _stack.Pop();

                // Unity's equality operator treats destroyed objects as null, so an entry
                // destroyed while pooled is dropped and replaced by a newly created one.
                if (instance == null)
                {
                    Debug.LogError("[GameObjectPool][New] The GameObject on the top of the stack is null, return new one");
                    return Create();
                }
                if (instance.transform == null)
                {
                    Debug.LogError("[GameObjectPool][New] The Transform on the top of the stack is null, return new one");
                    return Create();
                }

                instance.transform.parent = null;
                instance.SetActive(true);
            }
            else
            {
                instance = Create();
            }
            return instance;
        }

        /// <summary>
        /// Returns the object as built, without deactivating or parenting it; Store applies those
        /// steps when an object enters the pool.
        /// </summary>
        private GameObject Create()
        {
            GameObject instance;
            if (_prefab != null)
            {
                instance = GameObject.Instantiate(_prefab);
            }
            else if (_components != null)
            {
                instance = new GameObject("", _components);
            }
            else
            {
                instance = new GameObject();
            }
            return instance;
        }

        public void Store(GameObject gameObject)
        {
            if (gameObject == null)
            {
                Debug.LogError("[GameObjectPool][Store] The GameObject is null, the object is not stored");
                return;
            }
            if (gameObject.transform == null)
            {
                Debug.LogError("[GameObjectPool][Store] The Transform is null, the object is not stored");
                return;
            }

            _stack.Push(gameObject);
            gameObject.SetActive(false);
            gameObject.transform.parent = _container;
        }

        /// <summary>
        /// Pre-fills the pool by routing newly built objects through Store, so each is deactivated
        /// and parented like a returned one. A zero or negative count adds nothing.
        /// </summary>
        public void Store(int instanceCount)
        {
            for (int i = 0; i < instanceCount; i++)
            {
                Store(Create());
            }
        }

        public bool IsEmpty()
        {
            return _stack.Count == 0;
        }

        public void Clear()
        {
            while (_stack.Count > 0)
            {
                // Stored objects are destroyed at once rather than just released, so references
                // held elsewhere to them become null.
                GameObject.DestroyImmediate(_stack.Pop());
            }
        }
    }
}
