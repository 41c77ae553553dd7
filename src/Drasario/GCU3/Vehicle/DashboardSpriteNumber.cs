/*
 * Shows a non-negative whole number across Image cells by repeatedly taking the last decimal
 * digit, with the units in cell 0. All work is skipped when the rounded value has not changed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Displays the value of a sensor as a run of Image cells, each one showing the digit sprite of its weight; cells above the highest digit are hidden, the units cell always shows.
    /// </summary>
    public sealed class DashboardSpriteNumber : IDashboardSimpleComponent
    {
        private const int DIGIT_COUNT = 10;

        [SerializeField, Tooltip("Digit cells from right to left: units first.")]
        private Image[] _cells = new Image[0];
        [SerializeField, Tooltip("Sprites of the digits 0 to 9.")]
        private Sprite[] _digitSprites = new Sprite[0];
        [SerializeField, Tooltip("Sensor value multiplier.")]
        private float _scale = 1f;

        private int _shownValue = int.MinValue;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            _shownValue = int.MinValue;
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            // All ten digit sprites are needed, since any digit from 0 to 9 indexes the array.
            if (Sensor == null || _digitSprites.Length < DIGIT_COUNT)
            {
                return;
            }

            // The reading is scaled, rounded and floored at 0, so negative readings show as 0.
            int value = Mathf.Max(Mathf.RoundToInt(Sensor.RetrieveValue() * _scale), 0);

            if (value == _shownValue)
            {
                return;
            }

            _shownValue = value;
            for (int i = 0; i < _cells.Length; i++)
            {
                Image cell = _cells[i];
                // Once the remaining value reaches 0, the higher cells are hidden, so leading
                // zeros never show. Example: 47 on three cells shows 7, then 4, then a hidden
                // cell. 1234 shows 234, because digits past the last cell are dropped.
                bool shown = i == 0 || value > 0;

                if (cell != null)
                {
                    if (shown)
                    {
                        cell.sprite = _digitSprites[value % DIGIT_COUNT];
                    }

                    if (cell.enabled != shown)
                    {
                        cell.enabled = shown;
                    }
                }

                value /= DIGIT_COUNT;
            }
        }
    }
}
