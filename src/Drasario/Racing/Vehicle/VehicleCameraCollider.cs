using UnityEngine;

namespace Drasario.Racing.Vehicle
{
    public class VehicleCameraCollider : MonoBehaviour
    {
        [SerializeField]
        private CapsuleCollider _capsule;

        [SerializeField]
        private float _radiusMin = 1.05f;

        [SerializeField]
        private float _radiusMax = 2.7f;

        public void SetVehicleDimensions(float length, float width, float height)
        {
            // The capsule's long axis spans the car length and its radius half the width, centered at
            // half height.
            _capsule.height = length;
            _capsule.radius = width * 0.5f;

            _capsule.center = new Vector3(0, height * 0.5f, 0);

            // Lerp range for SetRadiusOffset: from half the width up to half the length, e.g. 4.4 m long
            // and 1.9 m wide gives 0.95 to 2.2.
            _radiusMax = length * 0.5f;
            _radiusMin = width * 0.5f;
        }

        public void SetRadiusOffset(float radiusRatio)
        {
            // Mathf.Lerp clamps the ratio to [0, 1], so the radius never leaves the range set
            // above.
            float radius = Mathf.Lerp(_radiusMin, _radiusMax, radiusRatio);

            _capsule.radius = radius;
        }
    }
}
