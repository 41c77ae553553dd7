/*
 * Makes an object float on a water zone. Each frame it samples the wave height and normal under
 * its transform, integrates a buoyancy acceleration from the submerged depth of a box, and eases
 * its rotation toward the wave normal.
 */
using UnityEngine;

namespace Drasario.GCU3.Graphics.Water
{
    public class GCU3WaterMovement : MonoBehaviour
    {
        public GCU3WaterZone Zone;
        public Vector3 BoxCenter = Vector3.zero;
        public Vector3 BoxSize = Vector3.one;
        [Min(0.1f)]
        public float Mass = 1f;
        public float NormalDampingSpeed = 1f;

        private Vector3 _velocity = Vector3.zero;
        private Quaternion _initialRotation;

        private static Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
        private const float WaterDensityForce = 9810f; //ro * g

        private void Start()
        {
            _initialRotation = transform.rotation;
            _velocity = Vector3.zero;
        }

        private void Update()
        {
            if(Zone == null) return;

            var waterPos = new Vector2(transform.position.x, transform.position.z);
            var waveDisplacement = GCU3WaterHelper.GetWaveDisplacement(waterPos, Zone.WaterMaterial, Zone.transform.position.y, out var wavesNormal).y;

            var worldSpaceBottom = transform.position.y + BoxCenter.y - BoxSize.y / 2;
            var submergedLevel = Mathf.Max(waveDisplacement - worldSpaceBottom, 0f);

            if(submergedLevel > 0f)
            {
                // The blend factor 1 - exp(-NormalDampingSpeed * deltaTime) keeps the easing rate
                // independent of frame rate. The tilt is applied on top of the rotation captured
                // in Start.
                transform.rotation = Quaternion.Slerp(transform.rotation, _initialRotation * Quaternion.FromToRotation(Vector3.up, wavesNormal), 1f - Mathf.Exp(-NormalDampingSpeed * Time.deltaTime));
            }

            // Compute archimedes force.
            float force = BoxSize.x * submergedLevel *
                                 BoxSize.z * WaterDensityForce;

            // Example: with a 1x1 footprint and Mass 1, a depth of 0.5 gives 4.905 - 9.81 =
            // -4.905, and a depth of 1 balances gravity exactly.
            Vector3 accel = (Vector3.up * force + Gravity * Mass * 1000) / (Mass*1000);
            _velocity += accel * Time.deltaTime;
            transform.position += _velocity * Time.deltaTime;
        }

        private void OnDisable()
        {
            _velocity = Vector3.zero;
        }
    }
}
