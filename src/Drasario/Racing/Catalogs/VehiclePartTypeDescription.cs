/*
 * Describes a vehicle part type as a name plus optional modules: parenting, player interactions,
 * dynamic influences, eligible sub-parts and animation. Each module is null when absent, and the
 * Has properties test for that null. The derived values fall back to None, false or the internal
 * name when the module they need is missing.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeDescription : IDescription
    {
        [DtdSerializeField] string _name = string.Empty;
        public string Name                          => _name;

        [DtdSerializeField, OptionalModule(true, false)] VehiclePartTypeParenting         _partParenting = null;
        [DtdSerializeField, OptionalModule(true, false)] VehiclePartTypePlayerInteractions  _playerInteractions = null;
        [DtdSerializeField, OptionalModule(true, false)] VehiclePartTypeDynamicInfluences  _dynamicInfluences = null;
        [DtdSerializeField, OptionalModule(true, false)] VehiclePartTypeEligibleSubParts  _eligibleSubParts = null;
        [DtdSerializeField, OptionalModule(true, false)] VehiclePartTypeAnimation          _animation = null;

        /// <summary>
        /// Graphics are tied to the parenting module; GraphicDomain reads its domain from there.
        /// </summary>
        public bool HasGraphics                     => _partParenting != null;
        public VehiclePartTypeParenting PartParenting => _partParenting;

        public bool HasPlayerInteractions           => _playerInteractions != null;
        public VehiclePartTypePlayerInteractions PlayerInteractions => _playerInteractions;


        public bool HasDynamicInfluences            => _dynamicInfluences != null;
        public VehiclePartTypeDynamicInfluences DynamicInfluences => _dynamicInfluences;

        public bool HasEligibleSubParts             => _eligibleSubParts != null;
        public VehiclePartTypeEligibleSubParts EligibleSubParts => _eligibleSubParts;

        public bool HasAnimation                    => _animation != null;
        public VehiclePartTypeAnimation Animation      => _animation;

        public PartTypeGraphicDomain GraphicDomain      => HasGraphics ? PartParenting.GraphicDomain : PartTypeGraphicDomain.None;

        public PartTypePartsProgression PartsProgression => HasPlayerInteractions ? PlayerInteractions.PartsProgression : PartTypePartsProgression.None;

        /// <summary>
        /// True only for a part with parenting and no dynamic influences; for example, a part with
        /// both modules is not cosmetic.
        /// </summary>
        public bool IsCosmetic() 
        {
            return HasGraphics && !HasDynamicInfluences;
        }

        public bool ContainsEligibleSubSlots(SubPartSlotStatus subPartSlotStatus) 
        {
            // Returns false without the sub-parts module; otherwise true when any slot has the
            // given status.
            return EligibleSubParts is not null && EligibleSubParts.Slots.Exists(slot => slot.SlotStatus == subPartSlotStatus);
        }

        public string GetLocalizedName()
        {
            // only modules where localized name is present can fill this function, else return internal name
            if (HasPlayerInteractions && BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<LocalizationCatalog>().HasString(_playerInteractions.LocalizedNameKey))
                return BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<LocalizationCatalog>().GetString(_playerInteractions.LocalizedNameKey);
            else
                return _name;
        }
    }
}
