/*
 * Byte start position and force for a continuous trigger resistance.
 */
namespace Drasario.Core.Inputs.DualSense
{
    public struct DualSenseContinuousResistanceProperties
    {
        public byte StartPosition;
        public byte Force;
    }
}
