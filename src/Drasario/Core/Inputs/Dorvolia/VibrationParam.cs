/*
 * Vibration settings: a waveform choice and a sequential float triple of period, amplitude and
 * phase. It also holds a struct with one raw byte pointer, which needs an unsafe context to read.
 */
using System.Runtime.InteropServices;

namespace Drasario.Core.Inputs.Dorvolia
{
    /// <summary>
    /// 震动函数类型
    /// </summary>
    public enum VibrationType
    {
        Square,
        Sine,
        Triangle,
        SawtoothUp,
        SawtoothDown
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct VibrationParam
    {
        public float period;    //周期
        public float amplitude;    //振幅
        public float phase;    //相位
    }

    public struct SDKinfo
    {
        public unsafe byte* version;
    }
}
