/*
 * Visual score modifier that applies to any vehicle in the catalog. The caller passes a (flag,
 * VehicleSaveData) tuple. The computation runs when the flag is the visual score flag and the
 * saved vehicle's model is still in the vehicle catalog. Any other argument returns 0.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierVisualScoreAllVehicles : IValueModifierPassive
    {
        private const string VISUAL_SCORE_PASSIVE_FLAG = "VISUAL_SCORE_PASSIVE_FLAG";

        #region IValueModifierPassive Implementation

        public override int GetFlatModification(int currentValue, object optionalObject)
        {
            Tuple<string, VehicleSaveData> modifierData;
            if (optionalObject != null &&
                (modifierData = optionalObject as Tuple<string, VehicleSaveData>) != null)
            {
                // Returns 0 when the flag differs from the visual score flag, so only that flag string
                // reaches the computation.
                if (modifierData.Item1 != VISUAL_SCORE_PASSIVE_FLAG)
                    return 0;
                
                var vehicleCatalog =
                    BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                        .GetCatalog<VehicleCatalog>();
                // The saved vehicle's model id is checked against the catalog, so save data whose
                // model is not in the catalog returns 0.
                if (!vehicleCatalog.ContainsVehicleModel(modifierData.Item2.VehicleModel.UniqueId))
                    return 0;
            }
            else
            {
                return 0;
            }

            return MakeFinalComputation(currentValue);
        }

        #endregion
    }
}
