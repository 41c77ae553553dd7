// Stand-in for the Unity engine (UnityEngine.Rigidbody): not the engine; a body holds its velocity, mass and pose
// (its transform's). There is no physics scene: nothing integrates it.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        float m_Mass = 1f;

        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }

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
    }
}
