/*
 * Pools copies of materials, with one stack per source material keyed by that material's instance
 * ID. The first New for a source fills its stack with _initialBufferSize copies made by the
 * Material copy constructor and returns one. Later calls pop a copy, or create one when the stack
 * is empty. Callers hand a copy back through Store, passing the source's instance ID.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    public class MaterialPool
    {
        private Dictionary<int, Stack<Material>> _stacks;

        private int _initialBufferSize = 5;

        public MaterialPool(int initialBufferSize)
        {
            _stacks = new Dictionary<int, Stack<Material>>();
            _initialBufferSize = initialBufferSize;
        }

        public Material New(Material prefabMaterial)
        {
            // The key is the source material's instance ID, so two different materials with
            // identical settings get separate stacks.
            int prefabInstanceId = prefabMaterial.GetInstanceID();

            Stack<Material> currentPoolStack;
            if (_stacks.ContainsKey(prefabInstanceId))
            {
                currentPoolStack = _stacks[prefabInstanceId];
            }
            else
            {
                currentPoolStack = new Stack<Material>(_initialBufferSize);
                _stacks.Add(prefabInstanceId, currentPoolStack);
                Store(currentPoolStack, prefabMaterial, _initialBufferSize);
            }

            Material instance;
            if (currentPoolStack.Count > 0)
            {
                instance = currentPoolStack.Pop();
            }
            else
            {
                Logger.LogWarning(GetType().Name, "Pool is empty, create a new GO from scratch.");
                instance = Create(prefabMaterial);
            }
            return instance;
        }

        private Material Create(Material prefabMaterial)
        {
            Material instance = null;
            if (prefabMaterial != null)
            {
                instance = new Material(prefabMaterial);
            }
            return instance;
        }

        /// <summary>
        /// instanceID must be the ID of the source material passed to New, not of the copy being
        /// stored, because stacks are only ever keyed by source IDs.
        /// </summary>
        public void Store(int instanceID, Material material)
        {
            if (_stacks.ContainsKey(instanceID))
            {
                _stacks[instanceID].Push(material);
            }
            else
            {
                Logger.LogError(GetType().Name, "Cannot store this game object to pool : " + material.name, material);
            }
        }

        private void Store(Stack<Material> stack, Material material, int instanceCount)
        {
            for (int i = 0; i < instanceCount; i++)
            {
                stack.Push(Create(material));
            }
        }

        public bool IsEmpty()
        {
            return _stacks.Count == 0;
        }

        public void Clear()
        {
            foreach (var pair in _stacks)
            {
                Stack<Material> currentPoolStack = pair.Value;
                while (currentPoolStack.Count > 0)
                {
                    // Each stored copy is destroyed immediately, before the keys are dropped
                    // below.
                    GameObject.DestroyImmediate(currentPoolStack.Pop());
                }
            }
            _stacks.Clear();
        }
    }
}
