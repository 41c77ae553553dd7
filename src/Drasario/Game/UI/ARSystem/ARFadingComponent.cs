/*
 * Fades the element in or out on each update, depending on whether its distance to the camera lies
 * within the configured band.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem
{
    public class ARFadingComponent : IARComponent
    {
        [SerializeField]
        private ARFadingComponentParameters _parameters = default;

        protected override void UpdateInternal()
        {
            base.UpdateInternal();
            UpdateFadeState();
        }

        protected virtual float GetDistance()
        {
            return DistanceToCamera.ToMeters();
        }

        private void UpdateFadeState()
        {
            // A fade lock leaves the current fade state untouched.
            if (Element.IsFadeLocked)
            {
                return;
            }

            var currentDistance = GetDistance();
            // Both bounds are inclusive: with the defaults of 10 and 100 meters, 50 fades in while
            // 5 or 150 fades out.
            if (currentDistance <= _parameters.MaxDistance.ToMeters() && currentDistance >= _parameters.MinDistance.ToMeters())
            {
                Element.FadeIn(_parameters.FadeInDuration);
            }
            else
            {
                Element.FadeOut(_parameters.FadeOutDuration);
            }
        }
    }
}
