using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// A segment gauge: from an output value from 0 to 1, it lights the matching number of segments of a DashboardSegmentDisplay in lighting order.
    /// </summary>
    public sealed class DashboardSegmentGauge : DashboardGauge
    {
        private const float SEGMENT_EPSILON = 0.0001f;

        [SerializeField] private DashboardSegmentDisplay _display;

        protected override void SetGauge(float value)
        {
            if (_display != null)
            {
                // The epsilon absorbs float error at exact steps: 0.3 of 10 segments can compute
                // as 2.9999998 and would otherwise floor to 2 instead of 3.
                _display.LitCount = Mathf.FloorToInt(Mathf.Clamp01(value) * _display.SegmentCount + SEGMENT_EPSILON);
            }
        }
    }
}
