/*
 * Turns a gravity vector into device roll, yaw and pitch angles in degrees. Init picks the gravity
 * source once and stores it as a delegate, trying in order the gyroscope's gravity, then the
 * accelerometer reading passed through a Vector3MeanBuffer, then a constant zero vector. Sample
 * calls that delegate on each call and writes the inherited angle properties. The two TryInit
 * methods are virtual, so a subclass can change the delegate they hand back.
 */
using UnityEngine;
using Input = UnityEngine.Input;
using Drasario.Common;

namespace Drasario.Core.Inputs
{
    public class AccelerometerSampler_Default : IAccelerometerSampler
    {
        public delegate Vector3 GravityGetterDelegate();

        /* Members */
        private Vector3MeanBuffer _filteredAcceleration;
        private GravityGetterDelegate _gravityGetterDelegate;

        /* Methods */
        public override void Init()
        {
            // The out parameter is written on both outcomes; on failure it is null and the next
            // branch assigns it again.
            if (TryInitGyroscope(out _gravityGetterDelegate))
            {
                IDrasarioLogger.LogDebug<CoreTags.Inputs.Touch>($"Enabling Gyroscope, operatingSystem = {SystemInfo.operatingSystem}");
                // Input.gyro has to be enabled before its gravity reading is updated.
                Input.gyro.enabled = true;
            }
            else if (TryInitAccelerometer(out _gravityGetterDelegate))
            {
                IDrasarioLogger.LogDebug<CoreTags.Inputs.Touch>($"Using Accelerometer, operatingSystem = {SystemInfo.operatingSystem}");
            }
            else
            {
                IDrasarioLogger.LogWarning<CoreTags.Inputs.Touch>($"AccelerometerSampler_Default is Init, but there is no valid GravityGetterDelegate, operatingSystem = {SystemInfo.operatingSystem}");
                // With zero gravity, Sample yields Roll 0, Yaw 0 and Pitch 90, since acos(0) is 90
                // degrees.
                _gravityGetterDelegate = GetZeroGravity;
            }
        }

        public sealed override void Sample()
        {
            Vector3 gravity = _gravityGetterDelegate();

            // Each component is clamped to [-1, 1] because Asin and Acos are only defined there.
            // Example: gravity (0, 0, -1) gives Roll 0, Yaw 0 and Pitch acos(1) = 0; gravity (1,
            // 0, 0) gives Roll 90, Yaw 0 and Pitch 90.
            Roll = Mathf.Asin(Mathf.Clamp(gravity.x, -1, 1)) * Mathf.Rad2Deg;
            // Yaw is the negated arcsine of y, so a positive y gives a negative yaw.
            Yaw = -1f * (Mathf.Asin(Mathf.Clamp(gravity.y, -1, 1)) * Mathf.Rad2Deg);
            Pitch = Mathf.Acos(Mathf.Clamp(-gravity.z, -1, 1)) * Mathf.Rad2Deg;
        }

        /* Helpers methods */
        protected virtual bool TryInitGyroscope(out GravityGetterDelegate gravityGetterDelegate)
        {
            if (SystemInfo.supportsGyroscope)
            {
                gravityGetterDelegate = GetGyroscopeGravity;
                return true;
            }
            gravityGetterDelegate = null;
            return false;
        }
        protected virtual bool TryInitAccelerometer(out GravityGetterDelegate gravityGetterDelegate)
        {
            if (SystemInfo.supportsAccelerometer)
            {
                gravityGetterDelegate = GetAccelerometerGravity;
                // The buffer is created and seeded with one reading here, before the delegate is
                // first used, because GetAccelerometerGravity adds to it on every call.
                _filteredAcceleration = new Vector3MeanBuffer(3);
                _filteredAcceleration.Add(GetAccelerometerGravity());
                return true;
            }
            gravityGetterDelegate = null;
            return false;
        }

        protected Vector3 GetAccelerometerGravity()
        {
            // Each call adds the raw Input.acceleration to the buffer and returns what Add
            // returns, so every Sample feeds exactly one new reading in.
            return _filteredAcceleration.Add(Input.acceleration);
        }
        protected Vector3 GetGyroscopeGravity()
        {
            return Input.gyro.gravity;
        }

        private Vector3 GetZeroGravity()
        {
            return Vector3.zero;
        }
    }
}
