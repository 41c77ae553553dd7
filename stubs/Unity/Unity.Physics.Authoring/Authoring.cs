// Stand-in for Unity Physics authoring (Unity.Physics.Authoring: PhysicsCategoryTags, CustomPhysicsMaterialTags,
// ShapeType, BodyMotionType, BodySmoothing, PhysicsBodyAuthoring): not the package; the tag
// sets as 32/8 named bits and the body component's settings. The shape and material-template components use the
// game's own PhysicsMaterialCoefficient and geometry types, so they are not part of this stand-in.
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Physics.Authoring
{
    [Serializable]
    public struct PhysicsCategoryTags : IEquatable<PhysicsCategoryTags>
    {
        public static PhysicsCategoryTags Everything => new PhysicsCategoryTags { Value = unchecked((uint)~0) };
        public static PhysicsCategoryTags Nothing => new PhysicsCategoryTags { Value = 0 };

        public bool Category00, Category01, Category02, Category03, Category04, Category05, Category06, Category07;
        public bool Category08, Category09, Category10, Category11, Category12, Category13, Category14, Category15;
        public bool Category16, Category17, Category18, Category19, Category20, Category21, Category22, Category23;
        public bool Category24, Category25, Category26, Category27, Category28, Category29, Category30, Category31;

        public bool this[int i]
        {
            get
            {
                if ((uint)i > 31) throw new ArgumentOutOfRangeException(nameof(i));
                return (Value & (1u << i)) != 0;
            }
            set
            {
                if ((uint)i > 31) throw new ArgumentOutOfRangeException(nameof(i));
                Value = value ? Value | (1u << i) : Value & ~(1u << i);
            }
        }

        public uint Value
        {
            get
            {
                uint v = 0;
                bool[] b = Bits();
                for (int i = 0; i < 32; i++) if (b[i]) v |= 1u << i;
                return v;
            }
            set
            {
                Category00 = (value & (1u << 0)) != 0; Category01 = (value & (1u << 1)) != 0; Category02 = (value & (1u << 2)) != 0; Category03 = (value & (1u << 3)) != 0;
                Category04 = (value & (1u << 4)) != 0; Category05 = (value & (1u << 5)) != 0; Category06 = (value & (1u << 6)) != 0; Category07 = (value & (1u << 7)) != 0;
                Category08 = (value & (1u << 8)) != 0; Category09 = (value & (1u << 9)) != 0; Category10 = (value & (1u << 10)) != 0; Category11 = (value & (1u << 11)) != 0;
                Category12 = (value & (1u << 12)) != 0; Category13 = (value & (1u << 13)) != 0; Category14 = (value & (1u << 14)) != 0; Category15 = (value & (1u << 15)) != 0;
                Category16 = (value & (1u << 16)) != 0; Category17 = (value & (1u << 17)) != 0; Category18 = (value & (1u << 18)) != 0; Category19 = (value & (1u << 19)) != 0;
                Category20 = (value & (1u << 20)) != 0; Category21 = (value & (1u << 21)) != 0; Category22 = (value & (1u << 22)) != 0; Category23 = (value & (1u << 23)) != 0;
                Category24 = (value & (1u << 24)) != 0; Category25 = (value & (1u << 25)) != 0; Category26 = (value & (1u << 26)) != 0; Category27 = (value & (1u << 27)) != 0;
                Category28 = (value & (1u << 28)) != 0; Category29 = (value & (1u << 29)) != 0; Category30 = (value & (1u << 30)) != 0; Category31 = (value & (1u << 31)) != 0;
            }
        }

        bool[] Bits() => new[]
        {
            Category00, Category01, Category02, Category03, Category04, Category05, Category06, Category07,
            Category08, Category09, Category10, Category11, Category12, Category13, Category14, Category15,
            Category16, Category17, Category18, Category19, Category20, Category21, Category22, Category23,
            Category24, Category25, Category26, Category27, Category28, Category29, Category30, Category31
        };

        public bool Equals(PhysicsCategoryTags other) => Value == other.Value;
        public override bool Equals(object obj) => obj is PhysicsCategoryTags other && Equals(other);
        public override int GetHashCode() => unchecked((int)Value);
    }

    [Serializable]
    public struct CustomPhysicsMaterialTags : IEquatable<CustomPhysicsMaterialTags>
    {
        public static CustomPhysicsMaterialTags Everything => new CustomPhysicsMaterialTags { Value = unchecked((byte)~0) };
        public static CustomPhysicsMaterialTags Nothing => new CustomPhysicsMaterialTags { Value = 0 };

        public bool Tag00, Tag01, Tag02, Tag03, Tag04, Tag05, Tag06, Tag07;

        public bool this[int i]
        {
            get
            {
                if ((uint)i > 7) throw new ArgumentOutOfRangeException(nameof(i));
                return (Value & (1 << i)) != 0;
            }
            set
            {
                if ((uint)i > 7) throw new ArgumentOutOfRangeException(nameof(i));
                Value = (byte)(value ? Value | (1 << i) : Value & ~(1 << i));
            }
        }

        public byte Value
        {
            get
            {
                int v = 0;
                if (Tag00) v |= 1 << 0; if (Tag01) v |= 1 << 1; if (Tag02) v |= 1 << 2; if (Tag03) v |= 1 << 3;
                if (Tag04) v |= 1 << 4; if (Tag05) v |= 1 << 5; if (Tag06) v |= 1 << 6; if (Tag07) v |= 1 << 7;
                return (byte)v;
            }
            set
            {
                Tag00 = (value & (1 << 0)) != 0; Tag01 = (value & (1 << 1)) != 0; Tag02 = (value & (1 << 2)) != 0; Tag03 = (value & (1 << 3)) != 0;
                Tag04 = (value & (1 << 4)) != 0; Tag05 = (value & (1 << 5)) != 0; Tag06 = (value & (1 << 6)) != 0; Tag07 = (value & (1 << 7)) != 0;
            }
        }

        public bool Equals(CustomPhysicsMaterialTags other) => Value == other.Value;
        public override bool Equals(object obj) => obj is CustomPhysicsMaterialTags other && Equals(other);
        public override int GetHashCode() => Value;
    }

    public enum ShapeType
    {
        Box = 0,
        Capsule = 1,
        Sphere = 2,
        Cylinder = 3,
        Plane = 4,
        ConvexHull = 5,
        Mesh = 6
    }

    public enum BodyMotionType
    {
        Dynamic,
        Kinematic,
        Static
    }

    public enum BodySmoothing
    {
        None,
        Interpolation,
        Extrapolation
    }

    /// <summary>The body settings of a GameObject that is baked into a physics body.</summary>
    [DisallowMultipleComponent]
    public sealed class PhysicsBodyAuthoring : MonoBehaviour
    {
        const float k_MinimumMass = 0.001f;

        [SerializeField] BodyMotionType m_MotionType;
        [SerializeField] BodySmoothing m_Smoothing = BodySmoothing.None;
        [SerializeField] float m_Mass = 1.0f;
        [SerializeField] float m_LinearDamping = 0.01f;
        [SerializeField] float m_AngularDamping = 0.05f;
        /// <summary>
        /// The initial velocities and m_WorldIndex are kept only as serialized fields, with no
        /// property to read or set them. Unity Physics' PhysicsBodyAuthoring exposes them as
        /// InitialLinearVelocity, InitialAngularVelocity and WorldIndex.
        /// </summary>
        [SerializeField] float3 m_InitialLinearVelocity;
        [SerializeField] float3 m_InitialAngularVelocity;
        [SerializeField] float m_GravityFactor = 1f;
        [SerializeField] bool m_OverrideDefaultMassDistribution;
        [SerializeField] MassDistribution m_CustomMassDistribution;
        [SerializeField] uint m_WorldIndex = 0;

        public BodyMotionType MotionType { get => m_MotionType; set => m_MotionType = value; }
        public BodySmoothing Smoothing { get => m_Smoothing; set => m_Smoothing = value; }
        public float Mass { get => m_MotionType == BodyMotionType.Dynamic ? m_Mass : float.PositiveInfinity; set => m_Mass = math.max(k_MinimumMass, value); }
        public float LinearDamping { get => m_LinearDamping; set => m_LinearDamping = math.max(0f, value); }
        public float AngularDamping { get => m_AngularDamping; set => m_AngularDamping = math.max(0f, value); }
        public float GravityFactor { get => m_MotionType == BodyMotionType.Dynamic ? m_GravityFactor : 0f; set => m_GravityFactor = value; }
        public bool OverrideDefaultMassDistribution { get => m_OverrideDefaultMassDistribution; set => m_OverrideDefaultMassDistribution = value; }
        public MassDistribution CustomMassDistribution
        {
            get => new MassDistribution
            {
                Transform = m_CustomMassDistribution.Transform.rot.value.Equals(float4.zero)
                    ? new RigidTransform(quaternion.identity, m_CustomMassDistribution.Transform.pos)
                    : m_CustomMassDistribution.Transform,
                InertiaTensor = m_MotionType == BodyMotionType.Dynamic ? m_CustomMassDistribution.InertiaTensor : new float3(float.PositiveInfinity)
            };
            set { m_CustomMassDistribution = value; m_OverrideDefaultMassDistribution = true; }
        }
    }
}

namespace Unity.Physics.Authoring.Conversion
{
    /// <summary>The package's baking helpers; its namespace is imported by the game, nothing is called.</summary>
    public static class PhysicsBakingUtility { }
}
