/*
 * Groups GameObjects by the LOD digit written in their names right after the last occurrence of a
 * suffix, "_RES" by default. Objects without a Renderer on themselves are skipped. Objects whose
 * name has no digit after the suffix are grouped under -1. The List and array overloads behave the
 * same.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Game.Rendering
{
    public static class LODHelper
    {
        public const string DEFAULT_LOD_SUFFIX = "_RES";

        /// <summary>
        /// Keys exist only for LOD values that occur. For example, "Rock_RES0", "Rock_RES1" and
        /// "Tree" give {0: [Rock_RES0], 1: [Rock_RES1], -1: [Tree]} if all three have Renderers.
        /// Input order is kept within each group.
        /// </summary>
        public static Dictionary<int, List<GameObject>> SplitLODs(List<GameObject> objects, string lodSuffix = DEFAULT_LOD_SUFFIX)
        {
            Dictionary<int, List<GameObject>> result = new Dictionary<int, List<GameObject>>();
            int lodSuffixLength = lodSuffix.Length;

            foreach (GameObject renderRoot in objects)
            {
                // Only the object itself is checked; Renderers on children do not count.
                Renderer meshRenderer = renderRoot.GetComponent<Renderer>();
                if (meshRenderer != null)
                {
                    int key = ComputeLod(meshRenderer, ref lodSuffix, lodSuffixLength);
                    if (!result.ContainsKey(key))
                    {
                        result[key] = new List<GameObject>();
                    }
                    result[key].Add(renderRoot);
                }
            }
            return result;
        }

        public static Dictionary<int, List<GameObject>> SplitLODs(GameObject[] objects, string lodSuffix = DEFAULT_LOD_SUFFIX)
        {
            Dictionary<int, List<GameObject>> result = new Dictionary<int, List<GameObject>>();
            int lodSuffixLength = lodSuffix.Length;

            foreach (GameObject renderRoot in objects)
            {
                Renderer meshRenderer = renderRoot.GetComponent<Renderer>();
                if (meshRenderer != null)
                {
                    int key = ComputeLod(meshRenderer, ref lodSuffix, lodSuffixLength);
                    if (!result.ContainsKey(key))
                    {
                        result[key] = new List<GameObject>();
                    }
                    result[key].Add(renderRoot);
                }
            }
            return result;
        }

        private static int ComputeLod(Renderer meshRenderer, ref string lodSuffix, int lodSuffixLength)
        {
            string name = meshRenderer.gameObject.name;
            // The last match is used, so in "A_RES_RES2" the digit after the second suffix is
            // read. For example, "Rock_RES2" gives index 4, and 4 + 4 < 9, so "2" is parsed.
            int index = name.LastIndexOf(lodSuffix);
            if (index >= 0 && index + lodSuffixLength < name.Length)
            {
                // Only one character is read; "_RES12" gives 1. A name ending at the suffix falls
                // to group -1.
                string lod = name.Substring(index + lodSuffixLength, 1);
                if (int.TryParse(lod, out int lodValue))
                {
                    return lodValue;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }
    }
}
