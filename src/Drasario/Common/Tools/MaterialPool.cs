/*
 * Cuts allocations when materials are assigned to renderers. MaterialArrayCache hands out one
 * shared Material array per length. It pre-creates lengths 0 to 15 and grows on request, so every
 * caller asking for the same length gets the same instance and overwrites what the previous caller
 * put in it. MaterialPool keeps a stack of spare materials per shader: New pops one or builds a
 * fresh Material when the stack is empty, and Store pushes a material back under the shader it has
 * at that moment.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Tools {
    public class MaterialArrayCache {
        private const int MaterialCacheCount = 16;

        /// <summary>
        /// Reused as the output list of Renderer.GetSharedMaterials, so GetMaterials allocates no
        /// list per call.
        /// </summary>
        private List<Material> _materialsCache = new List<Material>(MaterialCacheCount);

        /// <summary>
        /// Slot n holds the array of length n, or null until that length is first requested.
        /// </summary>
        private Material[][] _materialsArrays = new Material[MaterialCacheCount][];

        public MaterialArrayCache()
        {
            for (int i = 0; i < MaterialCacheCount; i++)
            {
                GetMaterialArray(i);
            }
        }

        public Material[] GetMaterialArray(int size)
        {
            // Growing to size + 1 makes index size valid: for size 20 the array goes from 16 to 21
            // slots, existing arrays are kept, and slots 16 to 19 stay null until asked for.
            if (size >= _materialsArrays.Length)
                System.Array.Resize(ref _materialsArrays, size + 1);
            if (_materialsArrays[size] == null)
                _materialsArrays[size] = new Material[size];
            return _materialsArrays[size];
        }

        /// <summary>
        /// The result is the shared array for the renderer's material count, so its contents hold
        /// only until the next request for that same length.
        /// </summary>
        public Material[] GetMaterials(Renderer renderer)
        {
            renderer.GetSharedMaterials(_materialsCache);
            var materials = GetMaterialArray(_materialsCache.Count);
            for (int i = 0; i < materials.Length; i++) {
                materials[i] = _materialsCache[i];
            }
            return materials;
        }
    }

    public class MaterialPool {
        Dictionary<Shader, Stack<Material>> _items;

        public readonly MaterialArrayCache MaterialArrayCache = new MaterialArrayCache();

        public MaterialPool()
        {
            _items = new Dictionary<Shader, Stack<Material>>(32);
        }

        public Material New(Shader shader)
        {
            Stack<Material> materials;
            if (!_items.TryGetValue(shader, out materials))
            {
                materials = new Stack<Material>();
                _items.Add(shader, materials);
            }
            // A popped material keeps whatever properties it had; ApplyMaterials overwrites them
            // with CopyPropertiesFromMaterial.
            if (materials.Count == 0)
                return new Material(shader);
            return materials.Pop();
        }

        public void Store(Material material)
        {
            // The stack is chosen by the shader the material has now, so a later New with that
            // shader can return it.
            var shader = material.shader;
            Stack<Material> materials;
            if (!_items.TryGetValue(shader, out materials))
            {
                materials = new Stack<Material>();
                _items.Add(shader, materials);
            }
            materials.Push(material);
        }

    }
}
