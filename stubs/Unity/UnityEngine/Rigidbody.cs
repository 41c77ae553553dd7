// Stand-in for the Unity engine (UnityEngine.Rigidbody, ForceMode, RigidbodyInterpolation, CollisionDetectionMode,
// RigidbodyConstraints): not the engine; a body holds its velocity, mass and pose (its transform's), forces change
// its velocity per ForceMode at once. There is no physics scene: nothing integrates it.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        float m_Mass = 1f;
        Vector3 m_CenterOfMass;
        bool m_Sleeping;

        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public Vector3 centerOfMass { get => m_CenterOfMass; set => m_CenterOfMass = value; }
        public Vector3 worldCenterOfMass => transform != null ? transform.TransformPoint(m_CenterOfMass) : m_CenterOfMass;

        public Vector3 position
        {
            get => transform != null ? transform.position : Vector3.zero;
            set { if (transform != null) transform.position = value; }
        }

        public Quaternion rotation
        {
            get => transform != null ? transform.rotation : Quaternion.identity;
            set { if (transform != null) transform.rotation = value; }
        }

        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;
        public void Move(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public void ResetCenterOfMass() => m_CenterOfMass = Vector3.zero;
        public void ResetInertiaTensor() { inertiaTensor = Vector3.one; inertiaTensorRotation = Quaternion.identity; }

        public void Sleep() { m_Sleeping = true; linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;

        static Vector3 Delta(Vector3 amount, float m, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return amount * (Time.fixedDeltaTime / m);
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / m;
                default: return amount;
            }
        }

        Vector3 AngularDelta(Vector3 torque, ForceMode mode)
        {
            // Torque about the principal axes: divided by the inertia for Force and Impulse.
            var local = Quaternion.Inverse(rotation * inertiaTensorRotation) * torque;
            var inertia = inertiaTensor;
            var scaled = new Vector3(local.x / Mathf.Max(inertia.x, 1e-7f), local.y / Mathf.Max(inertia.y, 1e-7f), local.z / Mathf.Max(inertia.z, 1e-7f));
            var world = rotation * inertiaTensorRotation * scaled;
            switch (mode)
            {
                case ForceMode.Force: return world * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return torque * Time.fixedDeltaTime;
                case ForceMode.Impulse: return world;
                default: return torque;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            linearVelocity += Delta(force, m_Mass, mode);
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(rotation * force, mode);
        public void AddRelativeForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddRelativeForce(new Vector3(x, y, z), mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            angularVelocity += AngularDelta(torque, mode);
        }

        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddTorque(new Vector3(x, y, z), mode);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(rotation * torque, mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            var com = worldCenterOfMass;
            var dir = com - explosionPosition;
            float dist = dir.magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            var adjusted = (com - (explosionPosition - Vector3.up * upwardsModifier)).normalized;
            AddForce(adjusted * explosionForce * falloff, mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform != null ? transform.TransformPoint(relativePoint) : relativePoint);
    }
}
