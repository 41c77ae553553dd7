/*
 * Holds one serialized addressable reference for an upgrade animation prefab, exposed read-only,
 * which starts as AddressableReference.Default when no value is set.
 */
using Drasario.Core.Catalogs;
using Drasario.GCA.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class BuildingBlueprintUpgradeAnimation
    {
        [Tooltip("Prefab with the playable director to play when upgrading to this building.")]
        [DtdSerializeField]
        private AddressableReference _animationPrefabReference = AddressableReference.Default;
        
        public AddressableReference AnimationPrefabReference => _animationPrefabReference;
    }
}
