/*
 * Passive price modifier that applies its computation only when the caller passes a UniqueId equal
 * to the configured building blueprint id. Any other argument, including null, a different type or
 * a different id, gives a modification of 0.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierBuildingBlueprintPartsPrice : IValueModifierPassive
    {
        [DtdSerializeField]
        [Tooltip("Identifier of the target building blueprint this modifier applies to.")]
        [UniqueIdLinker(typeof(BuildingBlueprint))]
        private UniqueId _buildingBlueprintId;

        #region IValueModifierPassive Implementation

        public override int GetFlatModification(int currentValue, object optionalObject)
        {
            if (optionalObject != null && optionalObject is UniqueId)
            {
                // A boxed UniqueId is unboxed here, and the type check above guarantees that the
                // cast succeeds.
                UniqueId buildingBlueprintId = (UniqueId) optionalObject;
                
                if (_buildingBlueprintId != buildingBlueprintId)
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
