/*
 * Leveling model that gives the base LevelingModel seven setting types. It has the acceleration
 * list without the engine entries, plus braking.
 */
using System;

namespace Drasario.Vehicle
{
    [Serializable]
    public class LevelingBrakingModel : LevelingModel
    {
        public LevelingBrakingModel() : base(LevelTypes) { }

        public static readonly DynamicSettingsLevelType[] LevelTypes =
        {
            DynamicSettingsLevelType.Mass,
            DynamicSettingsLevelType.GearBoxEfficiency,
            DynamicSettingsLevelType.GearBoxShifting,
            DynamicSettingsLevelType.LongitudinalFriction,
            DynamicSettingsLevelType.Braking,
            DynamicSettingsLevelType.DragCoefficient,
            DynamicSettingsLevelType.LiftCoefficient
        };
    }
}
