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

        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }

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

        public void Sleep() { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }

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

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity += Delta(force, m_Mass, mode);
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
    }
}
