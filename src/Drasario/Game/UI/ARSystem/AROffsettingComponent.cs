/*
 * Moves an AR element's screen position by an offset that depends on its distance to the camera.
 * Below the near distance it uses MinOffset, beyond the far distance it uses MaxOffset, and in
 * between it blends the two along the curve from the parameters asset. The parameters asset must
 * be assigned in the inspector, because every update reads it.
 */
using Drasario.Core;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    public class AROffsettingComponent : IARComponent {
        [SerializeField]
        private AROffsettingComponentParameters _parameters = null;

        protected override void UpdateInternal() {
            base.UpdateInternal();

            UpdateOffset();
        }

        private void UpdateOffset() {
            Distance distance = DistanceToCamera;
            Vector3 offset;

            if (distance < _parameters.MinOffsetDistance) {
                offset = _parameters.MinOffset;
            }
            else if (distance > _parameters.MaxOffsetDistance) {
                offset = _parameters.MaxOffset;
            }
            else {
                // Example with the default parameters (10 m and 100 m) and a linear curve: at 55 m
                // the inverse lerp gives 0.5, the curve returns 0.5, and the offset lands halfway
                // between MinOffset and MaxOffset.
                float inverseLerpValue = Distance.InverseLerp(_parameters.MinOffsetDistance, _parameters.MaxOffsetDistance, distance);
                float pos = _parameters.OffsetCurve.Evaluate(inverseLerpValue);

                offset = Vector3.Lerp(_parameters.MinOffset, _parameters.MaxOffset, pos);
            }

            Offset(offset);
        }

        private void Offset(Vector3 offset) {
            // AROverlayElement.SetAnchorPosition applies this value as the rect's
            // anchoredPosition, so it takes effect at the next anchor update.
            Element.PositionOffset = offset;
        }
    }
}
