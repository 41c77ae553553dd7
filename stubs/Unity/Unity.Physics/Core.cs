// Stand-in for Unity Physics (CollisionFilter, Material, Aabb, Ray, Plane, ColliderKey, MassProperties, Math):
// not the package; the data types with the package's rules (filter BelongsTo/CollidesWith, material combining,
// bounding boxes, planes, mass distributions).
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    [Serializable]
    public struct CollisionFilter : IEquatable<CollisionFilter>
    {
        public uint BelongsTo;
        public uint CollidesWith;
        public int GroupIndex;

        public static readonly CollisionFilter Default = new CollisionFilter { BelongsTo = 0xffffffff, CollidesWith = 0xffffffff, GroupIndex = 0 };
        public static readonly CollisionFilter Zero = new CollisionFilter { BelongsTo = 0, CollidesWith = 0, GroupIndex = 0 };

        public bool IsValid => BelongsTo != 0 && CollidesWith != 0;
        public bool IsEmpty => BelongsTo == 0 || CollidesWith == 0;

        /// <summary>The package's rule: a shared positive group always collides, a shared negative group never does,
        /// otherwise each one's BelongsTo must meet the other's CollidesWith.</summary>
        public static bool IsCollisionEnabled(CollisionFilter filterA, CollisionFilter filterB)
        {
            if (filterA.GroupIndex > 0 && filterA.GroupIndex == filterB.GroupIndex) return true;
            if (filterA.GroupIndex < 0 && filterA.GroupIndex == filterB.GroupIndex) return false;
            return (filterA.BelongsTo & filterB.CollidesWith) != 0 && (filterB.BelongsTo & filterA.CollidesWith) != 0;
        }

        public static CollisionFilter CreateUnion(CollisionFilter filterA, CollisionFilter filterB) => new CollisionFilter
        {
            BelongsTo = filterA.BelongsTo | filterB.BelongsTo,
            CollidesWith = filterA.CollidesWith | filterB.CollidesWith,
            GroupIndex = filterA.GroupIndex == filterB.GroupIndex ? filterA.GroupIndex : 0
        };

        public bool Equals(CollisionFilter other) => BelongsTo == other.BelongsTo && CollidesWith == other.CollidesWith && GroupIndex == other.GroupIndex;
        public override bool Equals(object obj) => obj is CollisionFilter f && Equals(f);
        public override int GetHashCode() => (int)math.hash(new uint3(BelongsTo, CollidesWith, unchecked((uint)GroupIndex)));
        public static bool operator ==(CollisionFilter a, CollisionFilter b) => a.Equals(b);
        public static bool operator !=(CollisionFilter a, CollisionFilter b) => !a.Equals(b);
        public override string ToString() => $"CollisionFilter(BelongsTo={BelongsTo:X}, CollidesWith={CollidesWith:X}, GroupIndex={GroupIndex})";
    }

    public enum CollisionResponsePolicy : byte
    {
        Collide = 0,
        RaiseTriggerEvents = 1,
        CollideRaiseCollisionEvents = 2,
        None = 3
    }

    [Serializable]
    public struct Material : IEquatable<Material>
    {
        [Flags]
        internal enum MaterialFlags : byte
        {
            EnableMassFactors = 1 << 0,
            EnableSurfaceVelocity = 1 << 1,
            DisableCollisions = 1 << 2,
            IsTrigger = 1 << 3,
            EnableCollisionEvents = 1 << 4,
        }

        public enum CombinePolicy : byte
        {
            GeometricMean,
            Minimum,
            Maximum,
            ArithmeticMean
        }

        internal MaterialFlags Flags;
        public CombinePolicy FrictionCombinePolicy;
        public CombinePolicy RestitutionCombinePolicy;
        public byte CustomTags;
        public float Friction;
        public float Restitution;

        public static readonly Material Default = new Material
        {
            FrictionCombinePolicy = CombinePolicy.GeometricMean,
            RestitutionCombinePolicy = CombinePolicy.GeometricMean,
            Friction = 0.5f,
            Restitution = 0f
        };

        public CollisionResponsePolicy CollisionResponse
        {
            get
            {
                if ((Flags & MaterialFlags.DisableCollisions) != 0) return CollisionResponsePolicy.None;
                if ((Flags & MaterialFlags.IsTrigger) != 0) return CollisionResponsePolicy.RaiseTriggerEvents;
                if ((Flags & MaterialFlags.EnableCollisionEvents) != 0) return CollisionResponsePolicy.CollideRaiseCollisionEvents;
                return CollisionResponsePolicy.Collide;
            }
            set
            {
                Flags &= ~(MaterialFlags.DisableCollisions | MaterialFlags.IsTrigger | MaterialFlags.EnableCollisionEvents);
                switch (value)
                {
                    case CollisionResponsePolicy.None: Flags |= MaterialFlags.DisableCollisions; break;
                    case CollisionResponsePolicy.RaiseTriggerEvents: Flags |= MaterialFlags.IsTrigger; break;
                    case CollisionResponsePolicy.CollideRaiseCollisionEvents: Flags |= MaterialFlags.EnableCollisionEvents; break;
                }
            }
        }

        public bool EnableMassFactors
        {
            get => (Flags & MaterialFlags.EnableMassFactors) != 0;
            set => Flags = value ? Flags | MaterialFlags.EnableMassFactors : Flags & ~MaterialFlags.EnableMassFactors;
        }

        public bool EnableSurfaceVelocity
        {
            get => (Flags & MaterialFlags.EnableSurfaceVelocity) != 0;
            set => Flags = value ? Flags | MaterialFlags.EnableSurfaceVelocity : Flags & ~MaterialFlags.EnableSurfaceVelocity;
        }

        static float Combine(float a, float b, CombinePolicy policy)
        {
            switch (policy)
            {
                case CombinePolicy.Minimum: return math.min(a, b);
                case CombinePolicy.Maximum: return math.max(a, b);
                case CombinePolicy.ArithmeticMean: return (a + b) * 0.5f;
                default: return math.sqrt(a * b);
            }
        }

        /// <summary>The combining policy is the larger (later in the enum) of the two.</summary>
        public static float GetCombinedFriction(in Material materialA, in Material materialB)
        {
            var policy = (CombinePolicy)math.max((int)materialA.FrictionCombinePolicy, (int)materialB.FrictionCombinePolicy);
            return Combine(materialA.Friction, materialB.Friction, policy);
        }

        public static float GetCombinedRestitution(in Material materialA, in Material materialB)
        {
            var policy = (CombinePolicy)math.max((int)materialA.RestitutionCombinePolicy, (int)materialB.RestitutionCombinePolicy);
            return Combine(materialA.Restitution, materialB.Restitution, policy);
        }

        public bool Equals(Material other) => Flags == other.Flags && FrictionCombinePolicy == other.FrictionCombinePolicy &&
            RestitutionCombinePolicy == other.RestitutionCombinePolicy && CustomTags == other.CustomTags &&
            Friction == other.Friction && Restitution == other.Restitution;
        public override bool Equals(object obj) => obj is Material m && Equals(m);
        public override int GetHashCode() => (int)math.hash(new uint4((uint)Flags | ((uint)FrictionCombinePolicy << 8) | ((uint)RestitutionCombinePolicy << 16) | ((uint)CustomTags << 24), math.asuint(Friction), math.asuint(Restitution), 0));
        public static bool operator ==(Material a, Material b) => a.Equals(b);
        public static bool operator !=(Material a, Material b) => !a.Equals(b);
    }

    [Serializable]
    public struct Aabb : IEquatable<Aabb>
    {
        public float3 Min;
        public float3 Max;

        public static Aabb Empty => new Aabb { Min = new float3(float.MaxValue), Max = new float3(float.MinValue) };

        public float3 Extents => Max - Min;
        public float3 Center => (Max + Min) * 0.5f;
        public bool IsValid => math.all(Min <= Max);
        public bool IsEmpty => !IsValid;

        public void Intersect(Aabb aabb) { Min = math.max(Min, aabb.Min); Max = math.min(Max, aabb.Max); }
        public void Include(float3 point) { Min = math.min(Min, point); Max = math.max(Max, point); }
        public void Include(Aabb aabb) { Min = math.min(Min, aabb.Min); Max = math.max(Max, aabb.Max); }
        public void Expand(float distance) { Min -= distance; Max += distance; }
        public bool Contains(float3 point) => math.all(point >= Min & point <= Max);
        public bool Contains(Aabb aabb) => math.all((Min <= aabb.Min) & (Max >= aabb.Max));
        public bool Overlaps(Aabb aabb) => math.all(Max >= aabb.Min & Min <= aabb.Max);
        public float3 ClosestPoint(float3 position) => math.min(Max, math.max(Min, position));

        public bool Equals(Aabb other) => Min.Equals(other.Min) && Max.Equals(other.Max);
        public override bool Equals(object obj) => obj is Aabb a && Equals(a);
        public override int GetHashCode() => (int)math.hash(new float3x2(Min, Max));
        public override string ToString() => $"Aabb(Min={Min}, Max={Max})";
    }

    public struct Ray : IEquatable<Ray>
    {
        public float3 Origin;
        public float3 Displacement { get => m_Displacement; set { m_Displacement = value; ReciprocalDisplacement = math.select(math.rcp(value), math.sqrt(float.MaxValue), value == float3.zero); } }
        float3 m_Displacement;
        public float3 ReciprocalDisplacement { get; private set; }

        public Ray(float3 origin, float3 displacement) { Origin = origin; m_Displacement = default; ReciprocalDisplacement = default; Displacement = displacement; }

        public bool Equals(Ray other) => Origin.Equals(other.Origin) && Displacement.Equals(other.Displacement);
        public override bool Equals(object obj) => obj is Ray r && Equals(r);
        public override int GetHashCode() => (int)math.hash(new float3x2(Origin, Displacement));
    }

    [Serializable]
    public struct Plane
    {
        float4 m_NormalAndDistance;

        public float3 Normal { get => m_NormalAndDistance.xyz; set => m_NormalAndDistance.xyz = value; }
        public float Distance { get => m_NormalAndDistance.w; set => m_NormalAndDistance.w = value; }

        public Plane(float3 normal, float distance) { m_NormalAndDistance = new float4(normal, distance); }

        public float SignedDistanceToPoint(float3 point) => math.dot(m_NormalAndDistance, new float4(point, 1f));
        public float3 Projection(float3 point) => point - Normal * SignedDistanceToPoint(point);

        public static implicit operator float4(Plane plane) => plane.m_NormalAndDistance;
        public override string ToString() => $"Plane(Normal={Normal}, Distance={Distance})";
    }

    /// <summary>Identifies a leaf in a collider hierarchy: the child index bits, read from the top.</summary>
    public struct ColliderKey : IEquatable<ColliderKey>
    {
        public uint Value;
        public static readonly ColliderKey Empty = new ColliderKey { Value = uint.MaxValue };

        public ColliderKey(uint numSubKeyBits, uint subKey) { Value = uint.MaxValue; PushSubKey(numSubKeyBits, subKey); }

        public void PushSubKey(uint numSubKeyBits, uint subKey)
        {
            uint parentPart = (uint)((ulong)subKey << 32 - (int)numSubKeyBits);
            uint childPart = Value >> (int)numSubKeyBits;
            Value = parentPart | childPart;
        }

        public bool PopSubKey(uint numSubKeyBits, out uint subKey)
        {
            if (Value != uint.MaxValue)
            {
                subKey = Value >> (32 - (int)numSubKeyBits);
                Value = ((1 + Value) << (int)numSubKeyBits) - 1;
                return true;
            }
            subKey = uint.MaxValue;
            return false;
        }

        public bool Equals(ColliderKey other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ColliderKey k && Equals(k);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(ColliderKey a, ColliderKey b) => a.Value == b.Value;
        public static bool operator !=(ColliderKey a, ColliderKey b) => a.Value != b.Value;
        public override string ToString() => $"ColliderKey({Value:X8})";
    }

    [Serializable]
    public struct MassDistribution
    {
        public RigidTransform Transform;
        public float3 InertiaTensor;

    }

    [Serializable]
    public struct MassProperties
    {
        public MassDistribution MassDistribution;
        public float Volume;
        public float AngularExpansionFactor;

        public static readonly MassProperties UnitSphere = new MassProperties
        {
            MassDistribution = new MassDistribution { Transform = RigidTransform.identity, InertiaTensor = new float3(2f / 5f) },
            Volume = 4f / 3f * math.PI,
            AngularExpansionFactor = 0f
        };

        /// <summary>A solid box of this size centred on the origin.</summary>
        public static MassProperties CreateBox(float3 size)
        {
            var s2 = size * size;
            return new MassProperties
            {
                MassDistribution = new MassDistribution { Transform = RigidTransform.identity, InertiaTensor = new float3(s2.y + s2.z, s2.x + s2.z, s2.x + s2.y) / 12f },
                Volume = size.x * size.y * size.z,
                AngularExpansionFactor = math.length(size * 0.5f)
            };
        }
    }

    /// <summary>Rigid transforms and helpers of the package's Math class that callers use.</summary>
    public static partial class Math
    {
        public static Plane PlaneFromDirection(float3 origin, float3 direction)
        {
            var normal = math.normalize(direction);
            return new Plane(normal, -math.dot(normal, origin));
        }

        public static Plane PlaneFromTwoEdges(float3 origin, float3 edgeA, float3 edgeB) => PlaneFromDirection(origin, math.cross(edgeA, edgeB));

        public static Aabb TransformAabb(RigidTransform transform, Aabb aabb)
        {
            var m = new float3x3(transform.rot);
            var half = aabb.Extents * 0.5f;
            var halfOut = math.abs(m.c0 * half.x) + math.abs(m.c1 * half.y) + math.abs(m.c2 * half.z);
            var c = math.transform(transform, aabb.Center);
            return new Aabb { Min = c - halfOut, Max = c + halfOut };
        }

        internal static RigidTransform DecomposeRigidBodyTransform(in float4x4 transform) =>
            new RigidTransform(quaternion.LookRotationSafe(transform.c2.xyz, transform.c1.xyz), transform.c3.xyz);

        public static float3 ToEulerAngles(quaternion q, math.RotationOrder order = math.RotationOrder.Default)
        {
            // Decomposition through the rotation matrix, for the orders the authoring code uses (ZXY is the default).
            var m = new float3x3(q);
            switch (order)
            {
                case math.RotationOrder.ZXY:
                {
                    // ZXY: R = Ry * Rx * Rz
                    float x = math.asin(math.clamp(-m.c2.y, -1f, 1f));
                    if (math.abs(m.c2.y) < 0.9999999f)
                        return new float3(x, math.atan2(m.c2.x, m.c2.z), math.atan2(m.c0.y, m.c1.y));
                    return new float3(x, math.atan2(-m.c0.z, m.c0.x), 0f);
                }
                // In this stub every order other than ZXY lands here and is decomposed as XYZ, so
                // it returns XYZ angles for those orders; the package decomposes each of the six
                // rotation orders with its own formula.
                default:
                {
                    // XYZ: R = Rz * Ry * Rx
                    float y = math.asin(math.clamp(-m.c0.z, -1f, 1f));
                    if (math.abs(m.c0.z) < 0.9999999f)
                        return new float3(math.atan2(m.c1.z, m.c2.z), y, math.atan2(m.c0.y, m.c0.x));
                    return new float3(math.atan2(-m.c2.y, m.c1.y), y, 0f);
                }
            }
        }
    }

    /// <summary>Integrates a body's pose by its velocities, as the solver does.</summary>
    public static class Integrator
    {
        public static void IntegratePosition(ref float3 position, float3 linearVelocity, float timestep) { position += linearVelocity * timestep; }

        public static void IntegrateOrientation(ref quaternion orientation, float3 angularVelocity, float timestep)
        {
            quaternion dq = IntegrateAngularVelocity(angularVelocity, timestep);
            orientation = math.normalize(math.mul(orientation, dq));
        }

        public static quaternion IntegrateAngularVelocity(float3 angularVelocity, float timestep)
        {
            float3 halfDeltaAngle = angularVelocity * timestep * 0.5f;
            return new quaternion(new float4(halfDeltaAngle, 1f));
        }
    }
}
