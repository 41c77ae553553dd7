/*
 * Leveling model that gives the base LevelingModel a fixed list of nine dynamic setting types. The
 * list covers mass, engine RPM and torque curves, gearbox efficiency and shifting, longitudinal
 * friction, and drag and lift coefficients.
 */
using System;

namespace Drasario.Vehicle
{
    [Serializable]
    public class LevelingAccelerationModel : LevelingModel
    {
        public LevelingAccelerationModel() : base(LevelTypes) { }

        /// <summary>
        /// The array is static, so every instance shares it. Readonly fixes the reference, but its
        /// elements can still be written.
        /// </summary>
        internal static readonly DynamicSettingsLevelType[] LevelTypes =
        {
            DynamicSettingsLevelType.Mass,
            DynamicSettingsLevelType.EngineRpm,
            DynamicSettingsLevelType.EngineLowRpmTorqueCurve,
            DynamicSettingsLevelType.EngineHighRpmTorqueCurve,
            DynamicSettingsLevelType.GearBoxEfficiency,
            DynamicSettingsLevelType.GearBoxShifting,
            DynamicSettingsLevelType.LongitudinalFriction,
            DynamicSettingsLevelType.DragCoefficient,
            DynamicSettingsLevelType.LiftCoefficient
        };
    }
}
