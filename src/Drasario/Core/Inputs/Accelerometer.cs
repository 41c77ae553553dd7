/*
 * Serializable front for device tilt input. The constructor creates a sampler through
 * IAccelerometerSampler's factory. Init and Update forward to the sampler's Init and Sample, and
 * the three getters return its latest roll, pitch and yaw in degrees.
 */
using UnityEngine;
using System;

namespace Drasario.Core.Inputs
{
    [Serializable]
    public class Accelerometer
    {
        /* Configurable */
        [SerializeField] bool _tryUseGyro;
        public bool TryUseGyro { get => _tryUseGyro; set => _tryUseGyro = value; }

        /* Members */
        private IAccelerometerSampler _accelerometererSampler;

        /* Methods */
        public Accelerometer() { _accelerometererSampler = IAccelerometerSampler.InstantiateSpecializedSampler(this); }
        /// <summary>
        /// Call Init before the first Update: the default sampler has no gravity source until its
        /// Init picks one.
        /// </summary>
        public void Init() { _accelerometererSampler.Init(); }
        public void Update() { _accelerometererSampler.Sample(); }
        public float GetDeviceRoll() { return _accelerometererSampler.Roll; }
        public float GetDevicePitch() { return _accelerometererSampler.Pitch; }
        public float GetDeviceYaw() { return _accelerometererSampler.Yaw; }
    }
}
