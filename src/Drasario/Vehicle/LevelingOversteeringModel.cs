/*
 * Leveling model that tracks only mass, inertia tensor size, lateral and longitudinal friction,
 * and side force and lift coefficients; other level properties read -1 and ignore writes.
 */
using System;

namespace Drasario.Vehicle
{
    using DynamicSettingsLevelTypes = DynamicSettingsLevelType;

    [Serializable]
    public class LevelingOversteeringModel : LevelingModel
    {
        /// <summary>
        /// LevelTypes is a static field, so it is initialized before this constructor runs even
        /// though it is declared below.
        /// </summary>
        public LevelingOversteeringModel() : base(LevelTypes) { }

        #region Fields

        internal static readonly DynamicSettingsLevelTypes[] LevelTypes = {
            DynamicSettingsLevelType.Mass,
            DynamicSettingsLevelType.InertiaTensorSize,
            DynamicSettingsLevelType.LateralFriction,
            DynamicSettingsLevelType.LongitudinalFriction,
            DynamicSettingsLevelType.SideForceCoefficient,
            DynamicSettingsLevelType.LiftCoefficient
        };

        #endregion
    }
}
