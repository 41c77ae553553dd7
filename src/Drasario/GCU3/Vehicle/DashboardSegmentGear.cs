/*
 * Turns a rounded gear sensor value into one character and pushes it to a segment text display
 * only when that character changes. Negative gears give the reverse character, zero gives neutral
 * or park, and positive gears give their digit capped at 9.
 */
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// The gear character of a DashboardSegmentText display: negative gears show reverse, zero shows neutral (or park when standing still), forward gears show their digit up to 9.
    /// </summary>
    public sealed class DashboardSegmentGear : IDashboardSimpleComponent
    {
        [SerializeField] private DashboardSegmentText _display;
        [SerializeField] private char _reverseCharacter = 'r';
        [SerializeField] private char _neutralCharacter = 'n';
        [SerializeField, Tooltip("Shown instead of neutral when the car stands still (automatic gearboxes). '\\0' keeps neutral.")]
        private char _parkCharacter;
        [SerializeField, Tooltip("Below this speed (m/s) a car in neutral is parked.")]
        private float _parkSpeed = 0.3f;

        private readonly char[] _characters = new char[1];

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            // Resetting to '\0' makes the first update after initialization always write the
            // display, since '\0' is never one of the characters chosen below.
            _characters[0] = '\0';
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Sensor == null || _display == null)
            {
                return;
            }

            // Rounding means a reading of -0.4 counts as gear 0, not reverse.
            int gear = Mathf.RoundToInt(Sensor.RetrieveValue());
            char character;

            if (gear < 0)
            {
                character = _reverseCharacter;
            }
            else if (gear == 0)
            {
                // Park needs a non-zero park character and known dynamics; otherwise neutral shows
                // even at a standstill.
                character = _parkCharacter != '\0' && Director.OwnerDynamics != null && Mathf.Abs(Director.OwnerDynamics.LongitudinalVelocity) < _parkSpeed
                    ? _parkCharacter
                    : _neutralCharacter;
            }
            else
            {
                // Example: gear 12 gives '9', and gear 3 gives '3'.
                character = (char)('0' + Mathf.Min(gear, 9));
            }

            if (character != _characters[0])
            {
                _characters[0] = character;
                _display.SetCharacters(_characters, 1);
            }
        }
    }
}
