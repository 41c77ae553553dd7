using Drasario.GCU3.Sensors;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Offsets a g-force meter dot, on a simple 2D gauge, from the lateral and longitudinal
    /// accelerations.
    /// <summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardGForceDot))]
#endif
    public sealed class DashboardGForceDot : IDashboardSimpleComponent
    {
        [SerializeField]
        [Tooltip("Longitudinal acceleration sensor (g, positive when speeding up).")]
        private ScriptableSensorAsset _longitudinalSensorAsset = null;

        [SerializeField]
        private RectTransform _dot = null;

        [SerializeField]
        [Tooltip("Canvas units per g.")]
        private float _unitsPerG = 50.0f;

        [SerializeField]
        [Tooltip("Largest offset of the dot from its rest position (canvas units).")]
        private float _maxRadius = 50.0f;

        private ISensor _longitudinalSensor;
        private Vector2 _restPosition = Vector2.zero;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            _longitudinalSensor = _longitudinalSensorAsset != null ? director.RetrieveSensor(_longitudinalSensorAsset) : null;
            _restPosition = _dot != null ? _dot.anchoredPosition : Vector2.zero;
        }

        public override void Dispose()
        {
            if (_dot != null)
            {
                _dot.anchoredPosition = _restPosition;
            }

            _longitudinalSensor = null;

            base.Dispose();
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Sensor == null || _longitudinalSensor == null || _dot == null)
            {
                return;
            }

            Vector2 offset = new Vector2(-Sensor.RetrieveValue(), -_longitudinalSensor.RetrieveValue()) * _unitsPerG;
            float magnitude = offset.magnitude;

            if (magnitude > _maxRadius)
            {
                offset *= _maxRadius / magnitude;
            }

            _dot.anchoredPosition = _restPosition + offset;
        }
    }
}
