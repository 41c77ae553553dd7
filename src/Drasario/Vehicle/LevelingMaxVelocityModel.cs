/*
 * Leveling model that tracks only engine RPM, both torque curves, gearbox efficiency and drag
 * coefficient; other level properties read -1 and ignore writes.
 */
using System;

namespace Drasario.Vehicle
{
    using DynamicSettingsLevelTypes = DynamicSettingsLevelType;

    [Serializable]
    public class LevelingMaxVelocityModel : LevelingModel
    {
        #region Fields

        /// <summary>
        /// The array order sets each type's slot in the base input array.
        /// </summary>
        internal static readonly DynamicSettingsLevelTypes[] LevelTypes = {
            DynamicSettingsLevelType.EngineRpm,
            DynamicSettingsLevelType.EngineLowRpmTorqueCurve,
            DynamicSettingsLevelType.EngineHighRpmTorqueCurve,
            DynamicSettingsLevelType.GearBoxEfficiency,
            DynamicSettingsLevelType.DragCoefficient
        };

        #endregion

        #region LevelingModel

        public LevelingMaxVelocityModel() : base(LevelTypes) { }

        #endregion
    }
}
