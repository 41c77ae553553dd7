/*
 * Editor-creatable asset holding a ClusterVertexFlags value and an ordered
 * ClusterVertexPackAttribute array, the settings that describe how cluster vertices are packed.
 */
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    [CreateAssetMenu(fileName = "ClusterInstancingVertexPackingConfiguration", menuName = "Drasario/Graphics/ClusterInstancing/SerializerConfiguration/ClusterInstancingVertexPackingConfiguration")]
    public class ClusterInstancingVertexPackingConfiguration : ScriptableObject
    {
        public ClusterVertexFlags                    flags;
        public ClusterVertexPackAttribute[]          attributes;
    }
}
