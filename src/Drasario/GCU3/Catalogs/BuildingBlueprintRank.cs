using Drasario.Core;
using System;
using Drasario.Common;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Core.Purchase;
using Drasario.Game.Objectives.Runtime;
using Drasario.Serialization;
using Purchase;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Blueprint Rank keep track of the levels of a blueprint.
    /// You can have multiple ranks for a single blueprint. For example a tier 1, tier 2 and tier 3 would be three ranks of the same
    /// building.
    /// </summary>
    public class BuildingBlueprintRank : IPurchasable
    {
        /// <summary>
        /// Starts as NeedsRegistration; its string form is the purchase item id, so it must be
        /// registered before any purchase lookup.
        /// </summary>
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;

        /// <inheritdoc/>
        public UniqueId UniqueId => _uniqueId;

        /// <summary>
        /// Overwritten by SetParentName, so an edited value does not survive that call.
        /// </summary>
        [DtdSerializeField]
        private string _name = "";

        /// <summary>
        /// Name of the rank of this building.
        /// </summary>
        public string Name => _name;

        [DtdSerializeField]
        private LocalizedString _localizedName = new LocalizedString();
        
        /// <summary>
        /// Optional module: may be null when a rank has no upgrade text.
        /// </summary>
        [DtdSerializeField, Drasario.Common.OptionalModule]
        private LocalizedString _localizedUpgradeText;

        /// <summary>
        /// The localized name of this rank.
        /// </summary>
        public LocalizedString LocalizedName => _localizedName;

        /// <summary>
        /// The localized upgrade text for this building.
        /// </summary>
        public LocalizedString LocalizedUpgradeText => _localizedUpgradeText;

        /// <summary>
        /// Zero-based rank; the game shows it plus one, so index 1 appears as Level 2.
        /// </summary>
        [DtdSerializeField]
        private int _rankIndex;

        /// <summary>
        /// The rank index of this blueprint rank. 0 means Workshop Level 1. 1 means Workshop Level 2.
        /// The naming in the game will use the rank index + 1.
        /// </summary>
        public int RankIndex
        {
            // Returns the stored zero-based index.
            get => _rankIndex;
            // Writable so ranks can be renumbered; SetParentName bakes the current index into the
            // name.
            set => _rankIndex = value;
        }

        /// <summary>
        /// -1 means no cap on part level, so 0 or more is a real limit.
        /// </summary>
        [DtdSerializeField, Tooltip("The maximum level that a part can have in this workshop. -1 is infinite.")]
        private int _maxPartLevel = -1; //-1 is infinite
        
        /// <summary>
        /// The maximum level that a is part allowed in this building.
        /// </summary>
        public int MaxPartLevel => _maxPartLevel;

        /// <summary>
        /// Default reference until a building asset is set for this rank.
        /// </summary>
        [DtdSerializeField]
        private AddressableReference _buildingReference = AddressableReference.Default;

        /// <summary>
        /// Gets the building reference to the asset of this rank.
        /// </summary>
        public AddressableReference BuildingReference => _buildingReference;

        /// <summary>
        /// Optional module: may be null when the rank has no upgrade animation.
        /// </summary>
        [DtdSerializeField, Drasario.Common.OptionalModule]
        private BuildingBlueprintUpgradeAnimation _buildingBlueprintUpgradeAnimation;
        
        /// <summary>
        /// At least one builder at a time by default.
        /// </summary>
        [DtdSerializeField]
        private int _maxBuilders = 1;

        /// <summary>
        /// Maximum number of builders simultaneously allowed on a building for this rank.
        /// </summary>
        public int MaxBuilders => _maxBuilders;

        /// <summary>
        /// Null means the rank has no lock at all; HasLockConditions checks this.
        /// </summary>
        [DtdSerializeField]
        private BuildingBlueprintRankLock _lockConditions;
        
        /// <summary>
        /// Whether this rank is lockable or unlockable
        /// </summary>
        public bool HasLockConditions => LockConditions != null;

        /// <summary>
        /// The rank lock of this building.
        /// </summary>
        public BuildingBlueprintRankLock LockConditions
        {
            // Returns the lock object as stored, possibly null.
            get => _lockConditions;
            // Assigning null removes all lock conditions from the rank.
            set => _lockConditions = value;
        }

        /// <summary>
        /// Set the name of the blueprint of this rank.
        /// </summary>
        /// <param name="parentName"></param>
        public void SetParentName(string parentName)
        {
            // Example: parent "Workshop", index 1 gives "Workshop[rank(1)] : " followed by the id.
            _name = parentName + "[rank(" + _rankIndex + ")] : " + _uniqueId;
        }

        /// <inheritdoc/>
        public bool AvailableInGame => false;


        /// <summary>
        /// Null until _CatalogLoaded sets the owner.
        /// </summary>
        public BuildingBlueprint Blueprint => _blueprint;
        
        /// <summary>
        /// Not serialized; the catalog sets it at load time.
        /// </summary>
        private BuildingBlueprint _blueprint;
        
        /// <summary>
        /// May be null when no upgrade animation is configured.
        /// </summary>
        public BuildingBlueprintUpgradeAnimation BuildingBlueprintUpgradeAnimation => _buildingBlueprintUpgradeAnimation;
        

        /// <summary>
        /// Keeps reference hash semantics.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode();
        
        /// <summary>
        /// The catalog parameter is not used; only the owner link is stored.
        /// </summary>
        public void _CatalogLoaded(BuildingCatalog buildingCatalog, BuildingBlueprint owningBlueprint)
        {
            // Called during catalog load so each rank knows the blueprint that owns it.
            this._blueprint = owningBlueprint;
        }
        
        /// <inheritdoc/>
        public string GetItemId()
        {
            // The purchase catalog keys ranks by this string.
            return _uniqueId.ToString();
        }

        /// <inheritdoc/>
        public string GetName()
        {
            // Returns the name, which follows SetParentName's format once that has run.
            return _name;
        }

        /// <inheritdoc/>
        public PurchaseType GetPurchasableType()
        {
            // Tells the purchase code to handle this item as a building blueprint.
            return PurchaseType.Building;
        }

        /// <inheritdoc/>
        public uint GetGrantedXP()
        {
            // Outside play mode or without a database this returns 0 with no error logged.
            if (Application.isPlaying && DatabaseManager.HasInstance)
            {
                var catalog = DatabaseManager.Instance.GetCatalog<PurchaseCatalog>();
                if (catalog != null)
                {
                    // A missing XP reward means 0 XP, not an error.
                    var reward = catalog.GetDescription().GetReward(GetItemId(), Consumable.XP);
                    if (reward == null)
                        return 0;

                    // The reward value is cast to uint.
                    return (uint) reward.Value;
                }
                else
                    Drasario.Common.Logger.LogError(GetType().Name, "Purchase catalog is null!");
            }
            // Also reached after the null-catalog error is logged.
            return 0;
        }

        /// <inheritdoc/>
        public virtual bool IsInstantRewards()
        {
            // Outside play mode or without a database this returns false with no error logged.
            if (Application.isPlaying && DatabaseManager.HasInstance)
            {
                var catalog = DatabaseManager.Instance.GetCatalog<PurchaseCatalog>();
                // Only a missing catalog is logged as an error.
                if (catalog != null)
                    return catalog.GetDescription().IsInstantRewards(GetItemId());
                else
                    Drasario.Common.Logger.LogError(GetType().Name, "Purchase catalog is null!");
            }
            // Also reached after the null-catalog error is logged.
            return false;
        }

        /// <inheritdoc/>
        public ConsumableState GetConsumableState()
        {
            // Outside play mode or without a database this returns NotConsumable with no error
            // logged.
            if (Application.isPlaying && DatabaseManager.HasInstance)
            {
                var catalog = DatabaseManager.Instance.GetCatalog<PurchaseCatalog>();
                // Only a missing catalog is logged as an error.
                if (catalog != null)
                    return catalog.GetDescription().GetConsumableState(GetItemId());
                else
                    Drasario.Common.Logger.LogError(GetType().Name, "Purchase catalog is null!");
            }
            // Also reached after the null-catalog error is logged.
            return ConsumableState.NotConsumable;
        }

        /// <inheritdoc/>
        public bool PlaceInInventory()
        {
            // Outside play mode or without a database this returns false with no error logged.
            if (Application.isPlaying && DatabaseManager.HasInstance)
            {
                var catalog = DatabaseManager.Instance.GetCatalog<PurchaseCatalog>();
                // Only a missing catalog is logged as an error.
                if (catalog != null)
                    return catalog.GetDescription().PlaceInInventory(GetItemId());
                else
                    Drasario.Common.Logger.LogError(GetType().Name, "Purchase catalog is null!");
            }
            // Also reached after the null-catalog error is logged.
            return false;
        }

        /// <summary>
        /// Shows the name, which includes the rank index and id once SetParentName has run.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }
    }

    /// <summary>
    /// Defines the conditions required for a rank to be locked/unlocked
    /// </summary>
    [Serializable]
    public class BuildingBlueprintRankLock
    {
        /// <summary>
        /// Serialized both by Unity and by DtdSerialize.
        /// </summary>
        [DtdSerializeField, SerializeField]
        private AddressableReference _lockBuildingReference = AddressableReference.Default;

        public AddressableReference LockBuildingReference
        {
            get => _lockBuildingReference;
            set => _lockBuildingReference = value;
        }

        /// <summary>
        /// Null means no requirement, so the rank counts as unlocked.
        /// </summary>
        [DtdSerializeField] 
        private IRuntimeObjectiveRequirement _unlockRequirement;
        
        /// <summary>
        /// True when there is no requirement, otherwise the requirement's result.
        /// </summary>
        public bool IsUnlocked()
        {
            return _unlockRequirement == null || _unlockRequirement.Evaluate();
        }

        /// <summary>
        /// Copies only the lock building reference, not the unlock requirement.
        /// </summary>
        public void Clone(BuildingBlueprintRankLock otherLock)
        {
            LockBuildingReference = otherLock.LockBuildingReference;
        }

        /// <summary>
        /// Equality compares only the lock building reference; the unlock requirement is ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Objects of another type, including subclasses, are never equal.
            if (obj == null || this.GetType() != obj.GetType())
                return false;

            // Safe to cast here because the type check above passed.
            BuildingBlueprintRankLock other = obj as BuildingBlueprintRankLock;
            // Two locks are equal when their lock building references are equal.
            return _lockBuildingReference.Equals(other.LockBuildingReference);
        }

        /// <summary>
        /// Keeps reference hash semantics.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode();
    }
}
