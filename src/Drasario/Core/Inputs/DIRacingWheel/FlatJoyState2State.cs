/*
 * Describes to the Input System the state block of a DirectInput wheel. Sequential layout keeps
 * each field at the offset of the matching native field, and each InputControl attribute maps a
 * field, or one bit of it, to a named control. The FourCC identifies this state format.
 */
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;

namespace Drasario.Core.Inputs.DIRacingWheel
{
    /// <summary>
    /// The input state of a DirectInput wheel, in the memory layout of DirectInputManager.FlatJoyState2
    /// (the wheel's state is copied over as is): buttons, steering (X), pedals (Y, Z, Rz and the
    /// sliders) and the hat.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FlatJoyState2State : IInputStateTypeInfo
    {
        public static FourCC Format => new FourCC('D', 'I', 'J', '2');

        public FourCC format => Format;

        /// <summary>
        /// Only the low eight bits of buttonsA are mapped as buttons. The rest of buttonsA (bytes 0
        /// to 7) and all of buttonsB (bytes 8 to 15) carry no controls.
        /// </summary>
        [InputControl(name = "button1", layout = "Button", bit = 0)]
        [InputControl(name = "button2", layout = "Button", bit = 1)]
        [InputControl(name = "button3", layout = "Button", bit = 2)]
        [InputControl(name = "button4", layout = "Button", bit = 3)]
        [InputControl(name = "button5", layout = "Button", bit = 4)]
        [InputControl(name = "button6", layout = "Button", bit = 5)]
        [InputControl(name = "button7", layout = "Button", bit = 6)]
        [InputControl(name = "button8", layout = "Button", bit = 7)]
        public ulong buttonsA;
        public ulong buttonsB;

        /// <summary>
        /// Because two ulongs come first, the axes start at byte 16: lX at 16, lY at 20, and so on
        /// in steps of 4 up to rglSlider1 at 44.
        /// </summary>
        [InputControl(name = "lX", layout = "Axis")]
        public int lX;
        [InputControl(name = "lY", layout = "Axis")]
        public int lY;
        [InputControl(name = "lZ", layout = "Axis")]
        public int lZ;
        [InputControl(name = "lRx", layout = "Axis")]
        public int lRx;
        [InputControl(name = "lRy", layout = "Axis")]
        public int lRy;
        [InputControl(name = "lRz", layout = "Axis")]
        public int lRz;
        [InputControl(name = "slider0", layout = "Axis")]
        public int rglSlider0;
        [InputControl(name = "slider1", layout = "Axis")]
        public int rglSlider1;
        /// <summary>
        /// Only the first hat, at byte 48, is a control. The other three fill the block out to 64
        /// bytes.
        /// </summary>
        [InputControl(name = "pov", layout = "Integer")]
        public uint rgdwPOV0;
        public uint rgdwPOV1;
        public uint rgdwPOV2;
        public uint rgdwPOV3;
    }
}
