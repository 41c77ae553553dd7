/*
 * Device description with a maximum angle, raw byte pointers per component model and an auto-angle
 * flag, plus button bit values.
 */
namespace Drasario.Core.Inputs.Dorvolia
{
    public struct DeviceInfo
    {
        public short MaxAngle;
        public unsafe byte* BaseModel;
        public unsafe byte* WheelModel;
        public unsafe byte* PedalModel;
        public unsafe byte* HandbrakeModel;
        public unsafe byte* GearModel;
        public bool WheelAngleAuto;
    }

    /// <summary>
    /// Each button is one bit of a ulong mask; for example, Cross | DpadUp = 65540, tested with
    /// (mask &amp; (ulong)button) != 0.
    /// </summary>
    public enum DorvoliaRevosimButtonOffsetPS : ulong
    {
        Cross = 65536,
        Circle = 32,
        Square = 262144,
        Triangle = 1024,
        L1 = 131072,
        R1 = 16,
        L2 = 512,
        R2 = 64,
        L3 = 524288,
        R3 = 32768,
        View = 256,
        Menu = 8192,
        Share = 2048,
        Home = 4096,
        DpadDown = 1,
        DpadRight = 2,
        DpadUp = 4,
        DpadLeft = 8,
    }
}
