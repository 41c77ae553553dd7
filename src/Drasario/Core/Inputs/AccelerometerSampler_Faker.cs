using UnityEngine;
using Input = UnityEngine.Input;

namespace Drasario.Core.Inputs
{
    public class AccelerometerSampler_Faker : AccelerometerSampler_Default
    {
        private Vector3 _fakeYawPitchRoll = Vector3.zero;
        private GravityGetterDelegate _defaultDelegate;

        protected override bool TryInitGyroscope(out GravityGetterDelegate gravityGetterDelegate)
        {
            if (base.TryInitGyroscope(out gravityGetterDelegate))
            {
                _defaultDelegate = gravityGetterDelegate;
                gravityGetterDelegate = GetFakeGravity;
                return true;
            }
            gravityGetterDelegate = null;
            return false;
        }
        protected override bool TryInitAccelerometer(out GravityGetterDelegate gravityGetterDelegate)
        {
            if (base.TryInitAccelerometer(out gravityGetterDelegate))
            {
                _defaultDelegate = gravityGetterDelegate;
            }
            // Returned even when the base call fails; _defaultDelegate then stays null and
            // GetFakeGravity blends from Vector3.down instead.
            gravityGetterDelegate = GetFakeGravity;
            return true;
        }

        protected Vector3 GetFakeGravity()
        {
            // The x component (rotation about up) is never set and stays 0; y is a fixed -45 tilt
            // and z, the roll, is rebuilt on every call.
            _fakeYawPitchRoll.z = 0;
            _fakeYawPitchRoll.y = -45;
            var lerpValue = 0f;
            if (Input.GetKey(KeyCode.Space) || Input.GetMouseButton(1)/*right mouse button*/)
            {
                // Mouse x maps linearly onto the roll: left edge -90, centre 0, right edge 90
                // degrees. Example: x = 750 on a 1000-pixel-wide screen gives 0.75 * 180 - 90 =
                // 45.
                _fakeYawPitchRoll.z = Mathf.Clamp(Input.mousePosition.x, 0, Screen.width) / Screen.width * 180f - 90f;
                lerpValue = 1;
            }
            else
            {
                if (Input.GetKey(KeyCode.LeftArrow))
                {
                    // With both arrows held the rolls cancel to 0, but the fake vector is still
                    // used.
                    _fakeYawPitchRoll.z -= 90f;
                    lerpValue = 1;
                }
                if (Input.GetKey(KeyCode.RightArrow))
                {
                    _fakeYawPitchRoll.z += 90f;
                    lerpValue = 1;
                }
            }

            Quaternion fakeRotation = Quaternion.identity;
            fakeRotation *= Quaternion.AngleAxis(_fakeYawPitchRoll.x, Vector3.up);
            fakeRotation *= Quaternion.AngleAxis(-_fakeYawPitchRoll.y, Vector3.right);
            fakeRotation *= Quaternion.AngleAxis(_fakeYawPitchRoll.z, Vector3.forward);
            // lerpValue is only ever 0 or 1, so the result is the real gravity when nothing is
            // held and the fully fake vector otherwise.
            return Vector3.Slerp(_defaultDelegate != null ? _defaultDelegate() : Vector3.down, fakeRotation * Vector3.down, lerpValue);
        }
    }
}
