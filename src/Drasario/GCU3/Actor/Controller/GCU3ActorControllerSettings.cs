/*
 * Picks the preferred control mode for an input device by testing its type against a fixed
 * sequence of checks. The first matching check wins, so a device matching several tests gets the
 * mode of the earliest one. All six supported racing wheel device types share one mode. A device
 * that matches none of the tests, or a null device, makes the method throw.
 */
namespace Drasario.GCU3.Actor.Controller
{
  using Drasario.Core.Inputs.DIRacingWheel;
  using Drasario.Core.Inputs.Dorvolia;
  using Drasario.Game.Actor.Controller;
  using Drasario.GCU3.Input.InputDevices;
  using System;
  using UnityEngine.InputSystem;

  public sealed class GCU3ActorControllerSettings : Drasario.Game.Actor.Controller.ActorControllerSettings
  {
    public override IControllerMode GetPrefferedControlModeForDevice(InputDevice inputDevice)
    {
      if (inputDevice is Gamepad)
      {
        return PrefferedGamepadControlMode;
      }

      if (inputDevice is DorvoliaRevosimRacingWheelInputDevice)
      {
        return PrefferedDorvoliaRevosimControlMode;
      }

      if ((inputDevice is DIRacingWheelDevice) 
       || (inputDevice is FanatecRacingWheelDevice) 
       || (inputDevice is LogitechG29RacingWheelDevice) 
       || (inputDevice is LogitechG920RacingWheelDevice) 
       || (inputDevice is LogitechG923RacingWheelDevice)
       || (inputDevice is ThrustmasterRacingWheelDevice))
      {
        return PrefferedRacingWheelControlMode;
      }

      if (inputDevice is Joystick)
      {
        return PrefferedJoystickControlMode;
      }

      if ((inputDevice is Mouse) || (inputDevice is Keyboard))
      {
        return PrefferedKeyboardMouseControlMode;
      }

      // Mouse is also a Pointer in the Input System, but it has already returned above; Pointer
      // here catches touchscreens and any other pointer device left.
      if ((inputDevice is Pen) || (inputDevice is Pointer))
      {
        return PrefferedTouchControlMode;
      }

      throw new Exception($"No valid ControlMode for inputDevice: {inputDevice}");
    }
  }
}
