using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Global shader properties of the cluster debug overlay, bound by ClusterComponentDebug.
    /// </summary>
    public static class ShaderProperties
    {
        public static readonly int ClusterDebugMaxTransientClusterCount = Shader.PropertyToID("_ClusterDebugMaxTransientClusterCount");
        public static readonly int ClusterAABBIndirectDrawArgs = Shader.PropertyToID("_ClusterAABBIndirectDrawArgs");
    }
}
