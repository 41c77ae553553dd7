/*
 * Static readonly lists, each created with capacity 16, for body, shape, rigidbody and collider
 * items, shared within the assembly. Readonly fixes only the list instances, so each user sees
 * whatever the previous user left in them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Physics.Authoring
{
    static class PhysicsShapeExtensions_NonBursted
    {
        internal static readonly List<PhysicsBodyAuthoring> s_PhysicsBodiesBuffer = new List<PhysicsBodyAuthoring>(16);
        internal static readonly List<PhysicsShapeAuthoring> s_ShapesBuffer = new List<PhysicsShapeAuthoring>(16);

        internal static readonly List<Rigidbody> s_RigidbodiesBuffer = new List<Rigidbody>(16);
        internal static readonly List<Collider> s_CollidersBuffer = new List<Collider>(16);
    }
}
