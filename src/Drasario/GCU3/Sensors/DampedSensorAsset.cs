/*
 * Settings for DampedSensor: the input sensor asset to smooth, Speed as the largest change per
 * second of the output, and the Acceleration with which that rate is reached.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    [UseVisualElements]
    public sealed class DampedSensorAsset : ScriptableSensorAsset
    {
        #region Properties

        public ScriptableSensorAsset InputSensorAsset { get => _inputSensorAsset; }

        public float Speed { get => _speed; }

        public float Acceleration { get => _acceleration; }

        #endregion

        #region Fields

        [SerializeField]
        private ScriptableSensorAsset _inputSensorAsset;

        [SerializeField, Tooltip("Use this parameter to specify speed.")]
        private float _speed = 10.0f;

        [SerializeField, Tooltip("Use this parameter to specify acceleration. Default is Infinity: in that case, Speed is attained straight away.")]
        private float _acceleration = float.PositiveInfinity;

        #endregion
    }
}
