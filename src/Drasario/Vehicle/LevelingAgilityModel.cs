/*
 * Leveling model that gives the base LevelingModel five setting types: mass, inertia tensor size,
 * lateral friction, side force coefficient and lift coefficient.
 */
using System;

namespace Drasario.Vehicle
{
    [Serializable]
    public class LevelingAgilityModel : LevelingModel
    {
        public LevelingAgilityModel() : base(LevelTypes) { }

        internal static readonly DynamicSettingsLevelType[] LevelTypes =
        {
            DynamicSettingsLevelType.Mass,
            DynamicSettingsLevelType.InertiaTensorSize,
            DynamicSettingsLevelType.LateralFriction,
            DynamicSettingsLevelType.SideForceCoefficient,
            DynamicSettingsLevelType.LiftCoefficient
        };
    }
}
