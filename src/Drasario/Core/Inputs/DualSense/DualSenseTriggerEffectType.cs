/*
 * Byte-sized effect selector; it picks which DualSenseTriggerState payload is meaningful.
 */
namespace Drasario.Core.Inputs.DualSense
{
    public enum DualSenseTriggerEffectType : byte
    {
        NoResistance = 0x00,
        ContinuousResistance = 0x01,
        SectionResistance = 0x02,
        EffectEx = 0x03,
        Calibrate = 0x04,
        Off = 0x05,
    }
}
