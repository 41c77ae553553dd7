/*
 * Holds per-instance option flags and derives a per-cluster stride from them.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    [CreateAssetMenu(fileName = "ClusterInstancingInstanceConfiguration", menuName = "Drasario/Graphics/ClusterInstancing/SerializerConfiguration/ClusterInstancingInstanceConfiguration", order = 0)]
    public class ClusterInstancingInstanceConfiguration : ScriptableObject
    {
        [Flags]
        public enum InstanceConfigurationFlags
        {
            None = 0,            
            UseUnityLightmap = 1 << 0,
            /// <summary>
            /// All bits are set, so this value includes UseUnityLightmap.
            /// </summary>
            Everything = -1
        }
   
        public InstanceConfigurationFlags flags;

        /// <summary>
        /// Returns 20 when UseUnityLightmap is set and 0 otherwise. Everything also yields 20,
        /// because -1 has bit 0 set. A null config throws when flags is read.
        /// </summary>
        public static int GetClusterStride(ClusterInstancingInstanceConfiguration config)
        {
            int clusterStride = 0;

            if ((config.flags & InstanceConfigurationFlags.UseUnityLightmap) > 0)
            {
                clusterStride = 20;
            }

            return clusterStride;
        }
    }
}
