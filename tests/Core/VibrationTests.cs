using Drasario.Core.Inputs;
using Drasario.Core.Vibrations;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// A vibration controller plays a vibration on the motors of its device for the vibration's
    /// time, the one of highest priority being felt on a motor.
    /// </summary>
    [Collection("Engine")]
    public class VibrationTests
    {
        // The game's only controller, CarVibrationController, plays only in a race (it is given a Racer with
        // its vehicle's CarDynamics and the RaceMode, and reads them each frame), which the player does not
        // build yet; this subclass drives the Core controller's own vibration job with the device alone.
        private sealed class PadVibrationController : IVibrationController
        {
            public void Use(InputDevice device)
            {
                SetInputDevice(device);
                AddVibrationControl(device);
            }

            public VibrationHandler Play(VibrationHandler handler, PositionType position, VibrationData data, float amplitude)
            {
                return AddVibrationSource(handler, position, data, amplitude, 1f);
            }
        }

        [Fact]
        public void VibrationPlaysOnItsMotorsForItsDurationAndHigherPriorityWins()
        {
            Engine.Reset();
            var controller = new GameObject("Vibration").AddComponent<PadVibrationController>();
            controller.Use(InputSystem.AddDevice<Gamepad>());
            var control = Assert.IsType<GamepadVibrationControl>(controller.VibrationControl);

            // Default time vibration: full amplitude for 0.2 s.
            var rumble = ScriptableObject.CreateInstance<TimeVibrationData>();
            VibrationHandler both = controller.Play(null, PositionType.NoPosition, rumble, 0.5f);
            VibrationHandler left = controller.Play(null, PositionType.FrontLeft, rumble, 1f);
            Engine.RunFrames(1);

            Assert.Equal(1f, control.LeftMotorAmplitude);
            Assert.Equal(1f, control.RightMotorAmplitude);
            Assert.True(both.IsPlay());

            Engine.RunFor(0.5f);
            Assert.False(both.IsAlive());
            Assert.False(left.IsAlive());
            Assert.Equal(0f, control.LeftMotorAmplitude);
            Assert.Equal(0f, control.RightMotorAmplitude);
        }
    }
}
