/*
 * Serialized noise profile, gains and duration for the duel camera shake, each read-only through a
 * property; CreateRacingCameraComponent returns null.
 */
using Cinemachine;
using Drasario.Racing.Camera;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    public class GCU3DuelCameraNoiseComponentSettings : IRacingCameraComponentSettings
    {
        [SerializeField]
        private NoiseSettings _noiseProfile;
        [SerializeField]
        private float _amplitudeGain = 1f;
        /// <summary>
        /// Multiplies deltaTime when advancing noise time, so 1 samples the profile in real time.
        /// </summary>
        [SerializeField]
        private float _frequencyGain = 1f;
        [SerializeField]
        private float _shakeDuration = 0.5f;

        public NoiseSettings NoiseProfile => _noiseProfile;
        public float AmplitudeGain => _amplitudeGain;
        public float FrequencyGain => _frequencyGain;
        public float ShakeDuration => _shakeDuration;

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)
        {
            return null;
        }
    }
}
