/*
 * Smooths another sensor's value over frames. Setup resolves the input sensor through the actor's
 * SensorsActorModule. Each RetrieveValue then moves a held value toward the input at a velocity
 * that ramps up to the asset's Speed. Results are cached per rendered frame, so repeated reads in
 * one frame agree.
 */
using System;
using Drasario.Common;
using Drasario.Game.Actor;
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(DampedSensorAsset), typeof(DampedSensor))]
    public sealed class DampedSensor : ISensor, IDisposable
    {
        #region Fields

        private DampedSensorAsset _sensorAsset;

        private ISensor _inputSensor;
        private float _dampedValue;

        private float _currentVelocity;

        /// <summary>
        /// Frame of the last update; int.MinValue until the first read.
        /// </summary>
        private int _updatedFrame = int.MinValue;

        #endregion

        #region Methods

        public void Dispose()
        {
            _sensorAsset = null;
            _inputSensor = null;
        }

        public void Setup(ISensorAsset sensorAsset, IActor actor)
        {
            _sensorAsset = (DampedSensorAsset)sensorAsset;

            // The actor is expected to carry a SensorsActorModule, from which the input sensor is
            // looked up.
            actor.TryGetFirstModule(out SensorsActorModule sensorsActorModule);

            _inputSensor = sensorsActorModule.RetrieveSensor(_sensorAsset.InputSensorAsset);
        }

        public float RetrieveValue()
        {
            var frame = Time.frameCount;
            if (frame == _updatedFrame)
                return _dampedValue;

            var value = _inputSensor.RetrieveValue();

            // The first reading is taken as is, so the output starts at the input rather than
            // ramping up from 0.
            if (_updatedFrame == int.MinValue)
                _dampedValue = value;

            _updatedFrame = frame;

            if (value != _dampedValue)
            {
                var deltaTime = Time.deltaTime;
                // Infinite acceleration jumps straight to Speed; otherwise velocity climbs by
                // Acceleration times deltaTime, e.g. 100 at 0.02 s gives 2 after one frame.
                _currentVelocity = float.IsPositiveInfinity(_sensorAsset.Acceleration) ? _sensorAsset.Speed : Mathf.MoveTowards(_currentVelocity, _sensorAsset.Speed, _sensorAsset.Acceleration * deltaTime);
                // Speed 10 at 0.02 s moves at most 0.2 per frame, so a jump from 0 to 5 takes 25
                // frames.
                _dampedValue = Mathf.MoveTowards(_dampedValue, value, _currentVelocity * deltaTime);
            }
            else
            {
                // Once caught up, velocity resets so the next change ramps from rest.
                _currentVelocity = 0.0f;
            }

            return _dampedValue;
        }

        #endregion
    }
}
