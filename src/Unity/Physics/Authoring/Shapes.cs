/*
 * Internal contracts for authoring physics materials. The base interface exposes collision
 * response, friction, restitution, category tags and custom tags. The derived interface adds a
 * template that supplies those values, together with one override switch for each property.
 */
using System;
using Unity.Assertions;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Conversion;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics.Authoring;
using Unity.Physics.Extensions;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Physics;
using static Unity.Physics.Math;
using static Unity.Mathematics.math;
using Unity.Burst;
using UnityEngine;
using UnityEngine.Assertions;

using Mesh = UnityEngine.Mesh;
using Object = UnityEngine.Object;

namespace Unity.Physics.Authoring
{
    internal interface IInheritPhysicsMaterialProperties : IPhysicsMaterialProperties
    {
        // All material properties will be filled from the selected template
        PhysicsMaterialTemplate Template { get; set; }

        // Override specific properties from the template
        bool OverrideCollisionResponse { get; set; }
        /// <summary>
        /// Each Override flag pairs with the property of the same name in
        /// IPhysicsMaterialProperties.
        /// </summary>
        bool OverrideFriction { get; set; }
        bool OverrideRestitution { get; set; }
        bool OverrideBelongsTo { get; set; }
        bool OverrideCollidesWith { get; set; }
        bool OverrideCustomTags { get; set; }
    }

    internal interface IPhysicsMaterialProperties
    {
        CollisionResponsePolicy CollisionResponse { get; set; }
        /// <summary>
        /// Each coefficient carries both its value and its combine policy.
        /// </summary>
        PhysicsMaterialCoefficient Friction { get; set; }
        PhysicsMaterialCoefficient Restitution { get; set; }
        /// <summary>
        /// These are category masks: in Unity Physics, two bodies interact when each body's
        /// BelongsTo overlaps the other's CollidesWith.
        /// </summary>
        PhysicsCategoryTags BelongsTo { get; set; }
        PhysicsCategoryTags CollidesWith { get; set; }
        CustomPhysicsMaterialTags CustomTags { get; set; }
    }
}
