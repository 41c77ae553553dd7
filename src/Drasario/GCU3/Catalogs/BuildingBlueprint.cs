using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Localization;
using Drasario.Core.Tools;
using Drasario.GCU3.Dynamics;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Game design placement rule, separate from the numeric BuildingInstancesLimit.
    /// </summary>
    public enum BuildingRestrictionType
    {
        /// <summary>
        /// Default value when no restriction has been picked.
        /// </summary>
        Undefined,
        OnePerRace,
        OnePerTEPerRace,
        OnePerInstancePerRace
    }

    /// <summary>
    /// Base for building definitions; subclasses hold the data and the rank list, and this class
    /// keeps only the id.
    /// </summary>
    public abstract class BuildingBlueprint : IUnique
    {
        /// <summary>
        /// Starts as NeedsRegistration, so the blueprint has no usable id until the registration
        /// step assigns one.
        /// </summary>
        [DtdSerializeField]
        private UniqueId _uniqueID = UniqueId.NeedsRegistration;

        /// <summary>
        /// Exposes the serialized id used to look the blueprint up.
        /// </summary>
        public UniqueId UniqueId => _uniqueID;
        
        /// <summary>
        /// int.MaxValue means unlimited, so any other limit, even a large one, counts as limited.
        /// </summary>
        public bool AreInstancesLimited => BuildingInstancesLimit != int.MaxValue;
        
        /// <summary>
        /// Used by ToString, so logs show this name.
        /// </summary>
        public abstract string Name { get; }
        
        /// <summary>
        /// Localized display name for menus.
        /// </summary>
        public abstract LocalizedString LocalizedName { get; }

        /// <summary>
        /// Localized tooltip text shown for this building.
        /// </summary>
        public abstract LocalizedString Tooltip { get; }

        /// <summary>
        /// Reference to the building prefab used.
        /// </summary>
        public abstract AddressableReference BuildingReference { get; }

        /// <summary>
        /// Under the hood, stations must be multiple of 6-meter width tiles
        /// This value is the width of the station in that tile width
        /// </summary>
        public abstract int SizeX { get; }

        /// <summary>
        /// Under the hood, stations must be multiple of 6-meter width tiles
        /// This value is the depth of the station in that tile width
        /// </summary>
        public abstract int SizeZ { get; }

        /// <summary>
        /// The number of times this building can be built per instance (i.e. one garage or workshop)
        /// </summary>
        public abstract int BuildingInstancesLimit { get; }

        /// <summary>
        /// This is the restriction type on this building blueprint.
        /// This is different from BuildingInstancesLimit, because this is is more a game design rule.
        /// </summary>
        public abstract BuildingRestrictionType RestrictionType { get; }

        /// <summary>
        /// List of conditions to check before allowing a construction (eg: enough money, unlocked building, object in inventory, etc...)
        /// </summary>
        public abstract ConditionValidator ConstructabilityConditions { get; }

        /// <summary>
        /// List of conditions to check before allowing a player to see this building in menus (eg: specific club levels, specific DLC, etc...)
        /// </summary>
        public abstract ConditionValidator VisibilityConditions { get; }

        /// <summary>
        /// Category of this building (for UI displays)
        /// </summary>
        public abstract BuildingCategory Category { get; }

        /// <summary>
        /// Ranks of the building
        /// </summary>
        public abstract BuildingBlueprintRank[] RanksArray { get; }

        /// <summary>
        /// Get the number of ranks of this building blueprint
        /// </summary>
        public abstract int GetRanksCount();

        /// <summary>
        /// Get the blueprint rank by index
        /// </summary>
        /// <param name="rankIndex">The index of the rank</param>
        /// <returns></returns>
        public abstract BuildingBlueprintRank GetBlueprintRank(int rankIndex);

        /// <summary>
        /// Get the localized name. In editor will return the name, ignoring the localization.
        /// Useful for designer.
        /// </summary>
        public abstract string GetLocalizedName();

        /// <summary>
        /// Get the localized tooltip of this building.
        /// </summary>
        /// <returns></returns>
        public abstract string GetLocalizedTooltip();

        /// <summary>
        /// Shows the design name, not the localized one.
        /// </summary>
        public override string ToString() => Name;

        /// <summary>
        /// Checks rank membership by unique id.
        /// </summary>
        public abstract bool ContainsBuildingBlueprintRank(UniqueId rankUID);

        /// <summary>
        /// Looks up a rank of this blueprint by unique id.
        /// </summary>
        public abstract BuildingBlueprintRank FindBuildingBlueprintRank(UniqueId rankUID);

        /// <summary>
        /// Remove the blueprint from the ranks
        /// </summary>
        public abstract bool RemoveBlueprintRank(BuildingBlueprintRank rank);

        /// <summary>
        /// /// Remove the blueprint rank from the building based on its unique id.
        /// </summary>
        public abstract bool RemoveBlueprintRank(UniqueId rankUID);

        /// <summary>
        /// Add the blueprint to the building.
        /// </summary>
        public abstract void AddBuildingBlueprintRank(BuildingBlueprintRank rank);
        
        /// <summary>
        /// Add the blueprint to the building.
        /// </summary>
        public abstract void AddBuildingBlueprintRanks(BuildingBlueprintRank[] ranks);

        /// <summary>
        /// Called once the catalog has loaded, so ranks can be linked back to their owning
        /// blueprint.
        /// </summary>
        public abstract void _CatalogLoaded(BuildingCatalog buildingCatalog);
        
        /// <summary>
        /// Runs after deserialization to rebuild state that is not serialized.
        /// </summary>
        public abstract void OnPostDeserialize();
    }
}
