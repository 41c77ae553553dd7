/*
 * ECS component grouping three PhysicsCategoryTags sets: the ground's categories, and the
 * categories that dynamics raycasts belong to and collide with.
 */
using Unity.Entities;
using Unity.Physics;
using Unity.Physics.Authoring;
using UnityEngine;

namespace Drasario.Physics.DOTS
{
    public struct PhysicsTagsComponentData : IComponentData
    {
        public PhysicsCategoryTags GroundBelongsTo;
        public PhysicsCategoryTags DynamicsRaycastBelongsTo;
        public PhysicsCategoryTags DynamicsRaycastCollidesWith;
    }
}
