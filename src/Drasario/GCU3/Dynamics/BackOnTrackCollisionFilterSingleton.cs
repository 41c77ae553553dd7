/*
 * Holds one inspector-configured set of physics category tags in a singleton ScriptableObject and
 * exposes it read-only through DeactivateCollisionOnBackOnTrackTags.
 */
using Drasario.Common;
using Unity.AI.Navigation;
using Unity.Physics.Authoring;
using Unity.Physics.Systems;
using UnityEngine;

namespace Drasario.GCU3.Dynamics
{
    [UseVisualElements]
    public sealed class BackOnTrackCollisionFilterSingleton : SingletonScriptableObject<BackOnTrackCollisionFilterSingleton>
    {
        [SerializeField]
        private PhysicsCategoryTags _deactivateCollisionOnBackOnTrackTags;

        public PhysicsCategoryTags DeactivateCollisionOnBackOnTrackTags => _deactivateCollisionOnBackOnTrackTags;
    }
}
