/*
 * A plain struct of mass, inertia, damping and speed limits, with no members that need allocation,
 * so it can live inside a blob asset. The two constructors and Init take base values and derive
 * the inverse mass, the diagonal inertia tensor of a solid cuboid, its inverse, and squared speed
 * thresholds. DEFAULT and STATIC are preset instances. STATIC, like Init with isKinematic, uses a
 * float.MaxValue mass with zero inverses.
 */
using Drasario.Physics.Processable;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Blob assets are used to store read-only, hierarchical data, and are used to share data between ECS managed and unmanaged systems. They take the form of a struct, without members that must be allocated or deallocated.
    ///
    /// Blob assets also have a typesafe encoding scheme which enforces their immutability and memory lifecycle (and prepare us for future better, simpler creation APIs).
    /// </summary>
    public struct DynamicsDataBlob : IProcessableData
    {
        /// <summary>
        /// Every field is zero, including Mass and InvMass.
        /// </summary>
        public static DynamicsDataBlob NULL => default;

        // Mass properties
        public float Mass;
        /// <summary>
        /// Holds 1 / Mass. It is 0 for STATIC and for kinematic Init. A zero Mass gives positive
        /// infinity under float division.
        /// </summary>
        public float InvMass;
        public float3 LocalCenterOfMass;
        public float3 InertiaTensorSize;
        /// <summary>
        /// The diagonal of the inertia tensor from ComputeInertiaTensor. InvInertiaTensor holds its
        /// per-axis reciprocals.
        /// </summary>
        public float3 InertiaTensor;
        public float3 InvInertiaTensor;

        public float LinearDamping;
        public float AngularDamping;

        public float MaxHorizontalSpeed;
        public float MaxVerticalSpeed;

        public float3 MaxRotationSpeed; // In rad/s

        // Derived min velocities
        public float MaxSlowSpeed;
        /// <summary>
        /// Each ...Square field is the square of the matching speed, computed wherever that speed
        /// is set.
        /// </summary>
        public float MaxSlowSpeedSquare;
        public float MaxVerySlowSpeed;
        public float MaxVerySlowSpeedSquare;
        public float MaxNotMovingSpeed;
        public float MaxNotMovingSpeedSquare;
        public float MaxVerySlowRotationSpeedSquare;

        public float VelocityCarryActivationTime;
        public float VelocityCarryDeactivationTime;


        private const float MAX_NOT_MOVING_SPEED = .1f;
        private const float MAX_VELY_SLOW_SPEED = 1f;
        private const float MAX_SLOW_SPEED = 2f;
        private const float MAX_VERY_SLOW_ROTATION_SPEED_SQUARE = .01f;

        /// <summary>
        /// Sets only the listed fields. InvMass, InertiaTensor, InvInertiaTensor, damping and
        /// MaxRotationSpeed stay zero. The authoring component reads its serialized defaults from
        /// this instance.
        /// </summary>
        public static DynamicsDataBlob DEFAULT = new DynamicsDataBlob()
        {
            LocalCenterOfMass = float3.zero,
            InertiaTensorSize = new float3(.1f, .1f, .1f),
            MaxHorizontalSpeed = 200f,
            MaxVerticalSpeed = -1f,
            MaxVerySlowRotationSpeedSquare = MAX_VERY_SLOW_ROTATION_SPEED_SQUARE,
            MaxVerySlowSpeed = MAX_VELY_SLOW_SPEED,
            MaxVerySlowSpeedSquare = math.lengthsq(MAX_VELY_SLOW_SPEED),
            MaxSlowSpeed = MAX_SLOW_SPEED,
            MaxSlowSpeedSquare = math.lengthsq(MAX_SLOW_SPEED),
            MaxNotMovingSpeed = MAX_NOT_MOVING_SPEED,
            MaxNotMovingSpeedSquare = math.lengthsq(MAX_NOT_MOVING_SPEED),
            Mass = 1.0f,
            VelocityCarryActivationTime = 0f,
            VelocityCarryDeactivationTime = 0f,
        };

        /// <summary>
        /// Zero inverses make any value scaled by InvMass or InvInertiaTensor vanish.
        /// float.MaxValue is used for the mass and inertia themselves.
        /// </summary>
        public static DynamicsDataBlob STATIC = new DynamicsDataBlob()
        {
            LocalCenterOfMass = float3.zero,
            InertiaTensorSize = new float3(.1f, .1f, .1f),
            InertiaTensor = new float3(float.MaxValue),
            InvInertiaTensor = float3.zero,
            LinearDamping = 0f,
            AngularDamping = 0f,
            MaxHorizontalSpeed = 200f,
            MaxVerticalSpeed = -1f,
            MaxVerySlowRotationSpeedSquare = MAX_VERY_SLOW_ROTATION_SPEED_SQUARE,
            MaxVerySlowSpeed = MAX_VELY_SLOW_SPEED,
            MaxVerySlowSpeedSquare = math.lengthsq(MAX_VELY_SLOW_SPEED),
            MaxSlowSpeed = MAX_SLOW_SPEED,
            MaxSlowSpeedSquare = math.lengthsq(MAX_SLOW_SPEED),
            MaxNotMovingSpeed = MAX_NOT_MOVING_SPEED,
            MaxNotMovingSpeedSquare = math.lengthsq(MAX_NOT_MOVING_SPEED),
            Mass = float.MaxValue,
            InvMass = 0f,
            VelocityCarryActivationTime = 0f,
            VelocityCarryDeactivationTime = 0f,
        };

        /// <summary>
        /// The shorter constructor takes no rotation limit and always sets MaxRotationSpeed to
        /// (-1,-1,-1).
        /// </summary>
        public DynamicsDataBlob(float mass, Vector3 localCenterOfMass, Vector3 inertiaTensorSize,
                                float linearDamping, float angularDamping, float maxHorizontalSpeed, float maxVerticalSpeed,
                                float maxSlowSpeed, float maxVerySlowSpeed, float maxNotMovingSpeed, float maxVerySlowRotationSpeedSquare,
                                float velocityCarryActivationTime, float velocityCarryDeactivationTime)
        {
            Mass = mass;
            InvMass = 1.0f / mass;

            LocalCenterOfMass = localCenterOfMass;
            InertiaTensorSize = inertiaTensorSize;
            InertiaTensor = ComputeInertiaTensor(Mass, InertiaTensorSize);
            // Each axis is inverted separately. A zero mass or size gives a zero inertia axis, and
            // so an infinite inverse on that axis.
            InvInertiaTensor = new float3(1f / InertiaTensor.x, 1f / InertiaTensor.y, 1f / InertiaTensor.z);
            LinearDamping = linearDamping;
            AngularDamping = angularDamping;


            MaxHorizontalSpeed = maxHorizontalSpeed;
            MaxVerticalSpeed = maxVerticalSpeed;

            MaxRotationSpeed = new float3(-1, -1, -1);

            MaxSlowSpeed = maxSlowSpeed;
            MaxSlowSpeedSquare = math.lengthsq(maxSlowSpeed);
            MaxVerySlowSpeed = maxVerySlowSpeed;
            MaxVerySlowSpeedSquare = math.lengthsq(maxVerySlowSpeed);
            MaxNotMovingSpeed = maxNotMovingSpeed;
            MaxNotMovingSpeedSquare = math.lengthsq(maxNotMovingSpeed);
            MaxVerySlowRotationSpeedSquare = maxVerySlowRotationSpeedSquare;

            VelocityCarryActivationTime = velocityCarryActivationTime;
            VelocityCarryDeactivationTime = velocityCarryDeactivationTime;
        }

        /// <summary>
        /// The full constructor, used by the authoring component. It is the same as the one above,
        /// except that MaxRotationSpeed is taken from the argument.
        /// </summary>
        public DynamicsDataBlob(float mass, Vector3 localCenterOfMass, Vector3 inertiaTensorSize,
                                        float linearDamping, float angularDamping, float maxHorizontalSpeed, float maxVerticalSpeed, float3 maxRotationSpeed,
                                        float maxSlowSpeed, float maxVerySlowSpeed, float maxNotMovingSpeed, float maxVerySlowRotationSpeedSquare,
                                        float velocityCarryActivationTime, float velocityCarryDeactivationTime)
        {
            Mass = mass;
            InvMass = 1.0f / mass;

            LocalCenterOfMass = localCenterOfMass;
            InertiaTensorSize = inertiaTensorSize;
            InertiaTensor = ComputeInertiaTensor(Mass, InertiaTensorSize);
            InvInertiaTensor = new float3(1f / InertiaTensor.x, 1f / InertiaTensor.y, 1f / InertiaTensor.z);
            LinearDamping = linearDamping;
            AngularDamping = angularDamping;

            MaxHorizontalSpeed = maxHorizontalSpeed;
            MaxVerticalSpeed = maxVerticalSpeed;

            MaxRotationSpeed = maxRotationSpeed;

            MaxSlowSpeed = maxSlowSpeed;
            MaxSlowSpeedSquare = math.lengthsq(maxSlowSpeed);
            MaxVerySlowSpeed = maxVerySlowSpeed;
            MaxVerySlowSpeedSquare = math.lengthsq(maxVerySlowSpeed);
            MaxNotMovingSpeed = maxNotMovingSpeed;
            MaxNotMovingSpeedSquare = math.lengthsq(maxNotMovingSpeed);
            MaxVerySlowRotationSpeedSquare = maxVerySlowRotationSpeedSquare;

            VelocityCarryActivationTime = velocityCarryActivationTime;
            VelocityCarryDeactivationTime = velocityCarryDeactivationTime;
        }

        /// <summary>
        /// Will compute the derived dynamics blob data.
        /// Will notably compute the inertia tensor derived from the mass and mass inertia tensor.
        /// </summary>
        /// <param name="mass">Masse de l'objet (kg)</param>
        /// <param name="inertiaTensorSize">Taille des dimensions du cylindre (m)</param>
        /// <param name="linearDamping">Amortissement lin√©aire (N/m)</param>
        /// <param name="maxHorizontalSpeed">Vitesse maximale (m/s)</param>
        public void Init(float mass, Vector3 localCenterOfMass, Vector3 inertiaTensorSize,
            float linearDamping, float angularDamping, float maxHorizontalSpeed, float maxVerticalSpeed, float3 maxRotationSpeed,
            float maxSlowSpeed, float maxVerySlowSpeed, float maxNotMovingSpeed, float maxVerySlowRotationSpeedSquare,
            float velocityCarryActivationTime, float velocityCarryDeactivationTime,
            bool isKinematic = false)
        {
            // InertiaTensorSize is stored in both branches, even though only the dynamic branch
            // uses it.
            InertiaTensorSize = inertiaTensorSize;

            // The kinematic branch ignores the given mass and centre of mass, but still keeps the
            // damping values.
            if (isKinematic)
            {
                Mass = float.MaxValue;
                InvMass = 0f;

                LocalCenterOfMass = float3.zero;
                InertiaTensor = new float3(float.MaxValue);
                InvInertiaTensor = float3.zero;

                LinearDamping = linearDamping;
                AngularDamping = angularDamping;
            }
            else
            {
                Mass = mass;
                InvMass = 1.0f / mass;

                LocalCenterOfMass = localCenterOfMass;
                // Mass must be assigned before this call, because the tensor is computed from the
                // field and not from the argument.
                InertiaTensor = ComputeInertiaTensor(Mass, InertiaTensorSize);
                InvInertiaTensor = new float3(1f / InertiaTensor.x, 1f / InertiaTensor.y, 1f / InertiaTensor.z);
                LinearDamping = linearDamping;
                AngularDamping = angularDamping;
            }


            MaxHorizontalSpeed = maxHorizontalSpeed;
            MaxVerticalSpeed = maxVerticalSpeed;

            MaxRotationSpeed = maxRotationSpeed;

            MaxSlowSpeed = maxSlowSpeed;
            MaxSlowSpeedSquare = math.lengthsq(maxSlowSpeed);
            MaxVerySlowSpeed = maxVerySlowSpeed;
            MaxVerySlowSpeedSquare = math.lengthsq(maxVerySlowSpeed);
            MaxNotMovingSpeed = maxNotMovingSpeed;
            MaxNotMovingSpeedSquare = math.lengthsq(maxNotMovingSpeed);
            MaxVerySlowRotationSpeedSquare = maxVerySlowRotationSpeedSquare;


            VelocityCarryActivationTime = velocityCarryActivationTime;
            VelocityCarryDeactivationTime = velocityCarryDeactivationTime;
        }

        /// <summary>
        /// Returns the diagonal inertia of a solid box with edges x, y and z: mass/12 times (y²+z²,
        /// x²+z², x²+y²). For example, mass 12 and size (1,2,3) give squares (1,4,9) and a result
        /// of (13,10,5). The DEFAULT size of 0.1 with mass 1 gives about 0.00167 on each axis.
        /// </summary>
        public static float3 ComputeInertiaTensor(float mass, float3 inertiaTensorSize)
        {
            // Compute the terms required for calculating the inertia matrix
            // Based off a solid cuboid
            float3 squareSize = new float3(inertiaTensorSize.x * inertiaTensorSize.x, inertiaTensorSize.y * inertiaTensorSize.y, inertiaTensorSize.z * inertiaTensorSize.z);
            return mass / 12.0f * new float3(squareSize.y + squareSize.z, squareSize.x + squareSize.z, squareSize.x + squareSize.y); // The 1/12 term is part of the equation for inertia calculation
        }
    }
}
