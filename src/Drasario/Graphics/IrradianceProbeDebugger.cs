using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// The irradiance probe grids loaded at the moment, registered by the loaders on load and
    /// removed on unload, for the rendering debugger to show.
    /// </summary>
    public static class IrradianceProbeDebugger
    {
        public struct Description
        {
            /// <summary>
            /// The probe shown by the debugger, or -1 for the whole grid.
            /// </summary>
            public int probeIndex;
            public Vector3Int resolution;
            public Matrix4x4 transform;
            public float validityThreshold;
        }

        static readonly List<Description> _descriptions = new List<Description>();

        public static void RegisterDescription(in Description description, bool load)
        {
            if (load)
            {
                _descriptions.Add(description);
            }
            else
            {
                _descriptions.Remove(description);
            }
        }

        public static void RegisterDescription(Description[] descriptions, bool load)
        {
            if (descriptions == null)
                return;

            for (int i = 0; i < descriptions.Length; i++)
            {
                RegisterDescription(in descriptions[i], load);
            }
        }
    }
}
