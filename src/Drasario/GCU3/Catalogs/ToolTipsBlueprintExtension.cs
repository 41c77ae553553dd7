/*
 * Optional tooltip text for a ranked building blueprint: two localized strings, one for buy
 * information and one for unlock conditions, either of which may be null. The static getters
 * accept any BuildingBlueprint, resolve its extension through GetToolTipsBlueprintExtension and
 * return the string's Identifier. They return an empty string when the blueprint is not ranked,
 * has no extension, or lacks that string.
 */
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class ToolTipsBlueprintExtension
    {
        [DtdSerializeField, OptionalModule(true)]
        private LocalizedString _buyInfosLocalizedString;
        [DtdSerializeField, OptionalModule(true)]
        private LocalizedString _unlockConditionsLocalizedString;
        
        public LocalizedString BuyInfosLocalizedString => _buyInfosLocalizedString;
        public LocalizedString UnlockConditionsLocalizedString => _unlockConditionsLocalizedString;
        
        public static string GetBuyInfosToolTipIdentifier(in BuildingBlueprint buildingBlueprint)
        {
            if (!GetToolTipsBlueprintExtension(in buildingBlueprint, out ToolTipsBlueprintExtension toolTipsBlueprintExtension))
            {
                return string.Empty;
            }
            
            // Casting to object makes the null test a plain reference comparison, bypassing any ==
            // operator LocalizedString may define.
            return (object)toolTipsBlueprintExtension.BuyInfosLocalizedString != null ? toolTipsBlueprintExtension.BuyInfosLocalizedString.Identifier : string.Empty;
        }
        
        public static string GetUnlockConditionsToolTipIdentifier(in BuildingBlueprint buildingBlueprint)
        {
            if (!GetToolTipsBlueprintExtension(in buildingBlueprint, out ToolTipsBlueprintExtension toolTipsBlueprintExtension))
            {
                return string.Empty;
            }
            
            return (object)toolTipsBlueprintExtension.UnlockConditionsLocalizedString != null ? toolTipsBlueprintExtension.UnlockConditionsLocalizedString.Identifier : string.Empty;
        }

        /// <summary>
        /// Only BuildingBlueprintRanked carries this extension. The as-cast yields null both for
        /// other blueprint types and for a null argument, and either case returns false with a null
        /// out value.
        /// </summary>
        private static bool GetToolTipsBlueprintExtension(in BuildingBlueprint buildingBlueprint, out ToolTipsBlueprintExtension toolTipsBlueprintExtension)
        {
            BuildingBlueprintRanked buildingBlueprintRanked = buildingBlueprint as BuildingBlueprintRanked;
            if (buildingBlueprintRanked == null)
            {
                toolTipsBlueprintExtension = null;
                return false;
            }

            toolTipsBlueprintExtension = buildingBlueprintRanked.ToolTipsExtension;
            return toolTipsBlueprintExtension != null;
        }
    }
}
