/*
 * Six compressor states numbered 0 to 5 in declaration order; Count is 6 and NormalPressure is the
 * default.
 */
namespace Drasario.Vehicle
{
    public enum TurboCompressorState
    {
        NormalPressure = 0,
        OverpressureIncreasing,
        OverpressureDecreasing,
        UnderPressureDecreasing,
        LowPressure,
        UnderPressureIncreasing,

        Count
    }
};
