/*
 * Explicit layout forms a tagged union: the effect type byte is at offset 0, and three payload
 * structs overlap from byte 1. Writing one payload overwrites the others, so read only the one
 * matching EffectType.
 */
using System.Runtime.InteropServices;

namespace Drasario.Core.Inputs.DualSense
{
    [StructLayout(LayoutKind.Explicit)]
    public struct DualSenseTriggerState
    {
        [FieldOffset(0)] public DualSenseTriggerEffectType EffectType;
        [FieldOffset(1)] public DualSenseContinuousResistanceProperties Continuous;
        [FieldOffset(1)] public DualSenseSectionResistanceProperties Section;
        [FieldOffset(1)] public DualSenseEffectExProperties EffectEx;
    }
}
