using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Slider gauge, that have an initial target position and a final position ([from, to]) depending on a sensor value.
    /// </summary>
    public sealed class DashboardSliderGauge : DashboardGauge
    {
        [SerializeField] private RectTransform _target;
        [SerializeField, Tooltip("Anchored position when the output value is 0")]
        private Vector2 _from = Vector2.zero;
        [SerializeField, Tooltip("Anchored position when the output value is 1")]
        private Vector2 _to = Vector2.zero;

        public override void Dispose()
        {
            if (_target != null)
            {
                // The target is put back to its value-0 position when disposed.
                _target.anchoredPosition = _from;
            }

            base.Dispose();
        }

        protected override void SetGauge(float value)
        {
            if (_target != null)
            {
                // The lerp is unclamped, so an output outside 0 to 1 moves the target beyond _from
                // or _to.
                _target.anchoredPosition = Vector2.LerpUnclamped(_from, _to, value);
            }
        }
    }
}
