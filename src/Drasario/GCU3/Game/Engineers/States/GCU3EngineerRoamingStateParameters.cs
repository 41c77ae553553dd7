/*
 * Inspector-serialized tuning for the roaming state: a walking-speed range (x is the minimum, y
 * the maximum, default 1–3 m/s, limited by MinMax to 0.1–10) from which a speed is drawn on each
 * entry, a walking acceleration of 0.5 m/s² and a body turning speed of 360 degrees per second.
 */
using System;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers.States
{
    [Serializable]
    public class GCU3EngineerRoamingStateParameters
    {
        public float MinWalkingSpeed => _walkingSpeed.x;
        public float MaxWalkingSpeed => _walkingSpeed.y;
        public float WalkingAcceleration => _walkingAcceleration;
        public float TurningSpeed => _turningSpeed;

        [SerializeField, Tooltip("Each time the state is entered, a walking speed is computed between these values (meters/second)."), MinMax(0.1f, 10)]
        private Vector2 _walkingSpeed = new Vector2(1, 3);

        [SerializeField, Tooltip("Acceleration on the walking speed (meters/second²)")]
        private float _walkingAcceleration = 0.5f;

        [SerializeField, Tooltip("Turning speed for the body (degrees/second)")]
        private float _turningSpeed = 360;
    }
}
