/*
 * Resistance applied between byte start and end positions, with one force.
 */
namespace Drasario.Core.Inputs.DualSense
{
    public struct DualSenseSectionResistanceProperties
    {
        public byte StartPosition;
        public byte EndPosition;
        public byte Force;
    }
}
