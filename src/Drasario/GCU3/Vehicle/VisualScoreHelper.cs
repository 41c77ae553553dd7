/*
 * Computes a vehicle's visual score in three parts: the model's visual score from the item prices
 * data, plus the visual score of each installed part that has cosmetic price data, plus a modifier
 * from the current game mode's passives module. One overload reads a live vehicle actor and the
 * other a save data. Both return false with a score of 0 when the model has no price entry, and
 * both use ApplyPassiveModifiers for the last step.
 */
using Drasario.GCU3.Currency;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Core.FileSystem;
using Drasario.GCU3.GameModes;
using Drasario.Racing.Vehicle.Save;
using System;
using Drasario.Core.Game;

namespace Drasario.GCU3.Vehicle
{
    public static class VisualScoreHelper
    {
        #region PUBLIC METHODS

        public static bool TryGetVehicleVisualScore(VehicleActor vehicleActor, out int visualScore)
        {
            ItemPricesData itemPricesData = DatabaseManager.Instance.GetScriptableObject<ItemPricesData>();
            if (!itemPricesData.TryGetVehicleModelPrice(((IVehicleActor)vehicleActor).VehicleModel.UniqueId, out VehicleModelCurrency vehicleModelCurrency))
            {
                visualScore = 0;
                return false;
            }

            visualScore = vehicleModelCurrency.VisualScore;
            // Parts come from the actor's parts module, and parts without cosmetic price data add
            // nothing. With a model score of 500 and two cosmetic parts worth 30 and 20, the score
            // before modifiers is 550.
            foreach (var partByType in ((IVehicleActor)vehicleActor).PartsModule.PartsByType)
            {
                if (itemPricesData.TryGetCosmeticPartData(partByType.Value.PartSaveData.CurrentPartUniqueID, out VehicleItemCurrencyData partCurrencyData))
                {
                    visualScore += partCurrencyData.VisualScore;
                }
            }

            // The modifier step receives the actor's generated save data, not the actor itself.
            ApplyPassiveModifiers(ref visualScore, vehicleActor.GetVehicleSaveData());

            return true;
        }

        public static bool TryGetVehicleVisualScore(VehicleSaveData vehicleSaveData, out int visualScore)
        {
            ItemPricesData itemPricesData = DatabaseManager.Instance.GetScriptableObject<ItemPricesData>();
            if (!itemPricesData.TryGetVehicleModelPrice(vehicleSaveData.VehicleModel.UniqueId, out VehicleModelCurrency vehicleModelCurrency))
            {
                visualScore = 0;
                return false;
            }

            visualScore = vehicleModelCurrency.VisualScore;
            foreach (VehiclePartSaveData partSaveData in vehicleSaveData.PartsData)
            {
                if (itemPricesData.TryGetCosmeticPartData(partSaveData.CurrentPartUniqueID, out VehicleItemCurrencyData partCurrencyData))
                {
                    visualScore += partCurrencyData.VisualScore;
                }
            }

            ApplyPassiveModifiers(ref visualScore, vehicleSaveData);

            return true;
        }
        #endregion

        #region PRIVATE METHODS

        private static void ApplyPassiveModifiers(ref int visualScore, VehicleSaveData vehicleSaveData)
        {
            IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;
            // With no current game mode or no passives module, the score is left unchanged.
            if (gameMode == null || !gameMode.TryGetFirstModuleOfType(out PassivesGamemodeModule passivesGamemodeModule))
            {
                return;
            }

            // The flag constant and the save data are passed to the module together with the
            // current score, and whatever it returns is added. If it returned 55 for a score of
            // 550, the final score would be 605.
            var passiveEffectArgs = new Tuple<string, VehicleSaveData>(VISUAL_SCORE_PASSIVE_FLAG, vehicleSaveData);
            int visualScoreModifier = passivesGamemodeModule.GetValueModifierToApply(visualScore, passiveEffectArgs);
            visualScore += visualScoreModifier;
        }

        #endregion

        #region CONSTANTS
        public const string VISUAL_SCORE_PASSIVE_FLAG = "VISUAL_SCORE_PASSIVE_FLAG";
        #endregion
    }
}
