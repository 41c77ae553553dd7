using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Shows a set of objects while a sensor value is in range, hides it the rest of the time.
    /// Unlike DashboardSensorEnabler, which drives a single object with a comparison operator, this one drives several objects with a mere range.
    /// </summary>
    public sealed class DashboardSensorToggle : IDashboardSimpleComponent
    {
        [SerializeField] private GameObject[] _objects = new GameObject[0];
        [SerializeField, Tooltip("Lowest value (inclusive) showing the objects.")]
        private float _minimum = 0.5f;
        [SerializeField, Tooltip("Highest value (inclusive) showing the objects.")]
        private float _maximum = float.MaxValue;

        /// <summary>
        /// -1 is neither shown (1) nor hidden (0), so after Initialize the first update always
        /// applies a state to every object.
        /// </summary>
        private int _shownState = -1;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            _shownState = -1;
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Sensor == null)
            {
                return;
            }

            float value = Sensor.RetrieveValue();
            // Both limits are inclusive; the defaults show the objects from 0.5 upward, which
            // turns a 0/1 flag sensor into on and off.
            int state = value >= _minimum && value <= _maximum ? 1 : 0;

            if (state == _shownState)
            {
                return;
            }

            _shownState = state;
            for (int i = 0; i < _objects.Length; i++)
            {
                // Empty slots in the array are skipped.
                if (_objects[i] != null)
                {
                    _objects[i].SetActive(state == 1);
                }
            }
        }
    }
}
