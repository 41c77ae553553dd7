using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Attached to a rotating gauge (e.g. a speedometer needle)
    /// It linked a value (a speed) to a rotation.
    /// The transform to rotate is looked for under either the vehicle or the canvas, in its prefab hierarchy.
    /// <summary>
#if DRASARIO_ASSET_USAGE
    [Common.AssetUsage(Common.AssetEnvironment.Game, typeof(DashboardNeedleRotator))]
#endif
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/2696904705/Dynamic+Dashboards#Dashboard-Needle-Rotator")]
    public sealed class DashboardNeedleRotator : DashboardGauge
    {
        public enum TransformLookup
        {
            Vehicle,
            Canvas,
        }

        [Tooltip("In which hierarchy the transforms will be looked for")]
        [SerializeField]
        private TransformLookup _transformLookup;

        [Tooltip("The name of the rotating transform, under either the Vehicle transform or the dashboard transform")]
        [SerializeField]
        private string _needleTransformName = string.Empty;

        [Tooltip("True to spin the needle in the clockwise orientation, False otherwise")]
        [SerializeField]
        private bool _isClockwiseRotation;

        [Tooltip("The minimum angle when the output value is set to 0")]
        [SerializeField]
        private float _angleMin;

        [Tooltip("The maximum angle when the output value is set to 1")]
        [SerializeField]
        private float _angleMax = 180.0f;

        [Tooltip("The rotation axis for the transform")]
        [SerializeField]
        private Vector3 _needleAxis = new Vector3(0.0f, 0.0f, 1.0f);

        private List<Transform> _needleTransforms;
        private List<Quaternion> _needleInitialRotation;

        public override void Dispose()
        {
            if (_needleInitialRotation != null)
            {
                _needleInitialRotation.Clear();
                _needleInitialRotation = null;
            }

            if (_needleTransforms != null)
            {
                _needleTransforms.Clear();
                _needleTransforms = null;
            }

            base.Dispose();
        }

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);

            _needleTransforms = new List<Transform>();
            _needleInitialRotation = new List<Quaternion>();

            Transform root = null;

            switch (_transformLookup)
            {
                case TransformLookup.Vehicle:
                    {
                        root = director.PhysicalVehicleTransform;
                        break;
                    }
                case TransformLookup.Canvas:
                    {
                        root = director.transform;
                        break;
                    }
                default:
                    {
                        throw new System.NotImplementedException();
                    }
            }

            root.FindChildrenRecursively(_needleTransformName, ref _needleTransforms, true);

            foreach (Transform tr in _needleTransforms)
            {
                _needleInitialRotation.Add(tr.localRotation);
            }
        }

        protected override void SetGauge(float value)
        {
            if (_needleTransforms == null)
            {
                return;
            }

            for (int i = _needleTransforms.Count, t = 0; t < i; t++)
            {
                Transform tr = _needleTransforms[t];
                Quaternion initialRotation = _needleInitialRotation[t];
                float normalizedValue = Mathf.Lerp(_angleMin, _angleMax, value);
                normalizedValue = _isClockwiseRotation ? normalizedValue : -normalizedValue;
                Quaternion newQuaternion = Quaternion.AngleAxis(normalizedValue, _needleAxis);

                tr.localRotation = initialRotation * newQuaternion;
            }
        }
    }
}
