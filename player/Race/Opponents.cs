// The free play's opponents, as their assets hold them: the vehicle category and the opponents' difficulty that the
// classic race's settings offer, each pair naming the AI vehicle preset bank of its opponents, and the preset bank
// container of the database manager that holds that bank: a preset of each free play vehicle, each with the AI
// parameters (the AI settings and skills that Database.db holds, AiData) that its opponent's AI is created with.
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class Opponents
    {
        /// <summary>The opponents' preset bank; their category is the vehicle catalog's one (VehicleData.Category).</summary>
        public const int Bank = 6002, Category = VehicleData.Category;

        /// <summary>The free play's race settings parameters for the opponents: the category (the default and only
        /// one), the difficulty (one, the default) and the bank of that category and difficulty.</summary>
        public static readonly (string, object)[] RaceSettings =
        {
            ("_defaultCategory", Category), ("_categoriesList", new object[] { Category }),
            ("_opponentDifficultiesList", new object[] { F(("_identifier", "FREEPLAY_DIFFICULTY_NORMAL")) }), ("_defaultOpponentDifficultyIndex", 0),
            ("_opponentDifficultyForVehicleCategorysList", new object[] { F(("_vehicleCategory", Category), ("_iaVehiclePresetBankIdList", new object[] { Bank })) }),
        };

        /// <summary>The database manager's preset bank container, with the opponents' bank.</summary>
        public static ScriptableObject VehiclePresetBankContainer()
        {
            var items = new object[RaceSelection.Vehicles.Length];
            for (int i = 0; i < items.Length; i++)
            {
                ScriptableObject preset = Asset("Drasario.GCU3.Vehicle.Configuration.VehiclePreset", ("_configuration", F(("_modelUniqueId", RaceSelection.Vehicles[i].model))));
                preset.name = "Opponent_" + RaceSelection.Vehicles[i].model;
                items[i] = F(("Preset", preset), ("AIParameters", F(("_iaSkillsId", AiData.DefaultSkills), ("_iaSettingsId", AiData.Settings), ("_iaSkillLevel", 0.5f))));
            }
            return Asset("Drasario.GCU3.VehiclePresetBankContainer", ("_vehiclePresetBankList", new object[]
            {
                Asset("Drasario.GCU3.Vehicle.Configuration.VehiclePresetBank", ("_uniqueId", Bank), ("_vehiclePresets", items)),
                Career.Prices.DealerBank(),
            }));
        }
    }
}
