// Stand-in for the DirectInputManager plug-in's device data (DirectInputManager.FlatJoyState2, FFBEffects): not the
// plug-in; the joystick state its native library fills and the force feedback effects it plays. No device is connected.
using System;
using System.Runtime.InteropServices;

namespace DirectInputManager
{
    /// <summary>
    /// A DirectInput joystick state laid flat: 128 buttons as two bit fields, the position axes,
    /// the two sliders and the four hat switches. The field order is the memory layout that
    /// FlatJoyState2State reads again, so both must change together.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct FlatJoyState2
    {
        public ulong buttonsA;
        public ulong buttonsB;
        public int lX;
        public int lY;
        public int lZ;
        public int lRx;
        public int lRy;
        public int lRz;
        public int rglSlider0;
        public int rglSlider1;
        public uint rgdwPOV0;
        public uint rgdwPOV1;
        public uint rgdwPOV2;
        public uint rgdwPOV3;
    }

    /// <summary>
    /// The force feedback effects a DirectInput device can play; the upper-case names are the
    /// ones the racing side uses for the same effects.
    /// </summary>
    public enum FFBEffects
    {
        ConstantForce = 0,
        RampForce = 1,
        Square = 2,
        Sine = 3,
        Triangle = 4,
        SawtoothUp = 5,
        SawtoothDown = 6,
        Spring = 7,
        Damper = 8,
        Inertia = 9,
        Friction = 10,
        CustomForce = 11,

        CONSTANT = ConstantForce,
        DAMPER = Damper,
        SELF_CENTERING = Spring,
    }
}
