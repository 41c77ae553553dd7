/*
 * Exposes a ClusterBuilderDescription as an asset, so the cluster generator choice can be created
 * from the asset menu and edited in the inspector.
 */
using Drasario.Common;
using Unity.Collections;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    [CreateAssetMenu(fileName = "ClusterInstancingBuilderConfiguration", menuName = "Drasario/Graphics/ClusterInstancing/SerializerConfiguration/ClusterInstancingBuilderConfiguration", order = 0)]
    public class ClusterInstancingBuilderConfiguration : ScriptableObject
    {
        [SerializeField]
        public ClusterBuilderDescription description;       
    }
}
