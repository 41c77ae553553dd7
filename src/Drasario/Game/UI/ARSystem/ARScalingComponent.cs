/*
 * Scales an AR element uniformly with its camera distance. Inside the near band it uses MinScale,
 * beyond the far distance MaxScale, and in between it blends the two along the curve from the
 * parameters asset. The parameters asset must be assigned, because every update reads it.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Game.UI.ARSystem {
    [UseVisualElements]
    public class ARScalingComponent : IARComponent {
        [SerializeField]
        private ARScalingComponentParameters _parameters = null;

        protected override void UpdateInternal() {
            base.UpdateInternal();

            UpdateScale();
        }

        private void UpdateScale() {
            Distance distance = DistanceToCamera;
            if (distance < _parameters.MinScaleDistance) {
                Scale(_parameters.MinScale);
            }
            else if (distance > _parameters.MaxScaleDistance) {
                Scale(_parameters.MaxScale);
            }
            else {
                // Example with the defaults (10 m to 100 m, scale 1 to 10) and a linear curve: at
                // 55 m the inverse lerp gives 0.5, so the scale is 5.5.
                float inverseLerpValue = Distance.InverseLerp(_parameters.MinScaleDistance, _parameters.MaxScaleDistance, distance);
                float pos = _parameters.OffsetCurve.Evaluate(inverseLerpValue);

                float scale = Mathf.Lerp(_parameters.MinScale, _parameters.MaxScale, pos);

                Scale(scale);
            }
        }

        private void Scale(float value) {
            // The CanvasGroup's transform is the element's own transform, because
            // IARElement.Initialize adds the group to the element's GameObject; scaling it scales
            // the whole element.
            GroupTransform.localScale = new Vector3(value, value, value);
        }
    }
}
