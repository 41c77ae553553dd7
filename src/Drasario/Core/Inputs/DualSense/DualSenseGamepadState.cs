using UnityEngine;
using UnityEngine.InputSystem.DualShock;

namespace Drasario.Core.Inputs.DualSense
{
    /// <summary>Speeds of the two rumble motors, 0..1.</summary>
    public struct DualSenseMotorSpeed
    {
        public float LowFrequencyMotorSpeed;
        public float HighFrequenceyMotorSpeed;

        public DualSenseMotorSpeed(float lowFrequencyMotorSpeed, float highFrequencyMotorSpeed)
        {
            LowFrequencyMotorSpeed = lowFrequencyMotorSpeed;
            HighFrequenceyMotorSpeed = highFrequencyMotorSpeed;
        }
    }

    /// <summary>
    /// The output state of a DualSense pad: rumble motors, adaptive triggers and light bar, sent as a whole.
    /// </summary>
    public struct DualSenseGamepadState
    {
        public DualSenseMotorSpeed? Motor;
        public DualSenseTriggerState? LeftTrigger;
        public DualSenseTriggerState? RightTrigger;
        public Color? LightBarColor;

        /// <summary>Motors stopped, no trigger resistance, light bar off.</summary>
        public static DualSenseGamepadState ResetGamepadState() => new DualSenseGamepadState
        {
            Motor = new DualSenseMotorSpeed(0f, 0f),
            LeftTrigger = new DualSenseTriggerState { EffectType = DualSenseTriggerEffectType.NoResistance },
            RightTrigger = new DualSenseTriggerState { EffectType = DualSenseTriggerEffectType.NoResistance },
            LightBarColor = Color.black,
        };

        /// <summary>Sends the state to the pad as one output command through the input system.</summary>
        public static void SetGamepadState(DualShockGamepad gamepad, DualSenseGamepadState state)
        {
            gamepad.ExecuteCommand(ref state);
        }
    }
}
