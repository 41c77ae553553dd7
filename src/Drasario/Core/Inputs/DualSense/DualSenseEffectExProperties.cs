/*
 * Trigger effect parameters: start position, keep flag, three force stages and frequency.
 */
namespace Drasario.Core.Inputs.DualSense
{
    public struct DualSenseEffectExProperties
    {
        public byte StartPosition;
        public bool KeepEffect;
        public byte BeginForce;
        public byte MiddleForce;
        public byte EndForce;
        public byte Frequency;
    }
}
