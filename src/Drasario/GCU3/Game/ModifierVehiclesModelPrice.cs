/*
 * Passive price modifier for vehicle models. The caller passes a (vehicle model id, currency id)
 * tuple. The computation applies when the model exists in the vehicle catalog and the currency is
 * listed, so every catalog model qualifies. Any other argument returns 0.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierVehiclesModelPrice : IValueModifierPassive
    {
        [DtdSerializeField]
        [Tooltip("Currencies type affected by the modifier.")]
        [UniqueIdLinker(typeof(CurrencyType))]
        private List<UniqueId> _currenciesTypeAffected = new List<UniqueId>();

        #region IValueModifierPassive Implementation

        public override int GetFlatModification(int currentValue, object optionalObject)
        {
            Tuple<UniqueId, UniqueId> modifierData;
            // The tuple order matters: Item1 is the vehicle model id and Item2 is the currency id.
            if (optionalObject != null &&
                (modifierData = optionalObject as Tuple<UniqueId, UniqueId>) != null)
            {
                var vehicleCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                    .GetCatalog<VehicleCatalog>();
                
                UniqueId vehicleModelId = modifierData.Item1;
                // Only ids of models in the vehicle catalog qualify, and unknown ids return 0
                // before the currency is checked.
                if (!vehicleCatalog.ContainsVehicleModel(vehicleModelId))
                    return 0;

                UniqueId currencyId = modifierData.Item2;
                if (!_currenciesTypeAffected.Contains(currencyId))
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
