using System;
using UnityEngine;
using Drasario.Core.Platforms;
using Drasario.Core;
using Drasario.Core.Purchase;
using Drasario.GCU3;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Description of a theme.
    /// </summary>
    public class ThemeDescription : IPurchasable, IUnique
    {
        //------------------------------------------------------------------------
        // Public Members
        //------------------------------------------------------------------------

        #region Public Members

        //------------------------------------------------------------------------

        /// <summary>
        /// Gets or sets the localized name unique ID
        /// </summary>
        public UniqueId UniqueId { get => _uniqueID; set => _uniqueID = value; }

        /// <summary>
        /// Name of the theme
        /// </summary>
        public string Name { get => _name; set => _name = value; }

        /// <summary>
        /// The path to the assetbundle to load
        /// </summary>
        public string BundlePath { get => _bundlePath; set => _bundlePath = value; }

        /// <summary>
        /// The localization key for the theme name desription
        /// </summary>
        public string LocalizedNameKey { get => _localizedNameKey; set => _localizedNameKey = value; }

        /// <summary>
        /// The UUID of the item in the parent select
        /// </summary>
        public UniqueId FloorUID { get => _floorUID; set => _floorUID = value; }

        /// <summary>
        /// Indicates whether the item can be purchased or not
        /// </summary>
        public bool CanBePurchased { get => _canBePurchased; set => _canBePurchased = value; }

        /// <summary>
        /// Indicates whether the item can be placed on the current platform or not
        /// </summary>
        public bool AvailableInGame
        {
            get
            {
                if (TrueSingleton<Core.Debugging.GTSpiritDebugManager>.Instance.DebugSettings != null)
                {
                    // With debug settings present, items from other platforms can be shown when
                    // the debug option allows it.
                    return DeviceHelper.MatchPlatform(_allowedPlatforms) || TrueSingleton<Core.Debugging.GTSpiritDebugManager>.Instance.DebugSettings.IncludeUnavailableItems;
                }

                return DeviceHelper.MatchPlatform(_allowedPlatforms);
            }
        }

        /// <summary>
        /// FloorDescription of the theme
        /// </summary>
        [HideInInspector]
        public FloorDescription FloorDescription { get => _floorDescription; private set => _floorDescription = value; }

        #endregion // Public Members

        //------------------------------------------------------------------------
        // Private Members
        //------------------------------------------------------------------------
        #region Private Fields

        [DtdSerializeField]
        private UniqueId _uniqueID = UniqueId.Invalid;
        [DtdSerializeField]
        private string _name = "";
        [DtdSerializeField]
        private string _bundlePath = "";
        [DtdSerializeField]
        private string _localizedNameKey = "THEMES_";
        [DtdSerializeField]
        private UniqueId _floorUID = UniqueId.Invalid;
        [DtdSerializeField]
        private bool _canBePurchased = true;
        [DtdSerializeField]
        private DevicePlatform _allowedPlatforms = DevicePlatform.All;

        FloorDescription _floorDescription;
        #endregion // Private Members

        //------------------------------------------------------------------------
        // Constructors
        //------------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uniqueID">the unique ID of the theme</param>
        public ThemeDescription(UniqueId uniqueID)
        {
            UniqueId = uniqueID;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ThemeDescription()
        {
        }

        #endregion // Constructors 

        //------------------------------------------------------------------------
        // Public Methods
        //------------------------------------------------------------------------
        #region Public Methods

        /// <summary>
        /// To call when the theme description catalog has been loaded
        /// This method will link the different catalogs used by the theme description
        /// </summary>
        /// <param name="structureCatalog">The structure catalog</param>
        public void _CatalogLoaded(StructureCatalog structureCatalog)
        {
            // Stays null when the floor id is not in the catalog; callers must handle a theme
            // without a floor.
            FloorDescription = structureCatalog.ContainsFloorDescription(FloorUID) ? structureCatalog.FindFloorDescription(FloorUID) : null;
        }

        /// <summary>
        /// Check if a theme description is the same that an other
        /// </summary>
        /// <param name="obj">The other theme description</param>
        /// <returns>True if the theme descriptions are the same</returns>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            ThemeDescription compared = obj as ThemeDescription;

            // Compares every serialized field; the linked FloorDescription is left out because it
            // is derived from FloorUID.
            if (!UniqueId.Equals(compared.UniqueId)
                || !Name.Equals(compared.Name)
                || !BundlePath.Equals(compared.BundlePath)
                || !LocalizedNameKey.Equals(compared.LocalizedNameKey)
                || !FloorUID.Equals(compared.FloorUID)
                || !CanBePurchased.Equals(compared.CanBePurchased)
                || !_allowedPlatforms.Equals(compared._allowedPlatforms))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the hashcode of the theme description
        /// </summary>
        /// <returns>the hashcode</returns>
        public override int GetHashCode()
        {
            // Uses the object's reference hash, so two descriptions that are Equals can still hash
            // differently. Do not use them as dictionary keys by value.
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns the localized name of the theme
        /// </summary>
        /// <returns>localized name</returns>
        public string GetLocalizedName()
        {
            // Falls back to the plain Name when the localization key is missing.
            if (BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Core.Localization.LocalizationCatalog>().HasString(LocalizedNameKey))
            {
                return BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Core.Localization.LocalizationCatalog>().GetString(LocalizedNameKey);
            }

            return Name;
        }

        #endregion // Public Methods

        #region IPurchasable implementation

        /// <summary>
        /// Get the purchasable item id.
        /// </summary>
        /// <returns>The item id as string.</returns>
        public string GetItemId()
        {
            // The purchase item id is the text form of the unique id; the purchase catalog lookups
            // below depend on this match.
            return _uniqueID.ToString();
        }

        /// <summary>
        /// Get the name of the purchasable item.
        /// </summary>
        /// <returns>The name of the item.</returns>
        public string GetName()
        {
            return Name;
        }

        /// <summary>
        /// Get the type of the purchasable item
        /// </summary>
        /// <returns>The type of the item.</returns>
        public PurchaseType GetPurchasableType()
        {
            // A theme is reported as theme, room and feature at once, as combined flags.
            return PurchaseType.Theme | PurchaseType.Room | PurchaseType.Features;
        }

        /// <summary>
        /// How much XP does this item give
        /// </summary>
        /// <returns>The amound of XP</returns>
        public uint GetGrantedXP()
        {
            // Outside play mode, or before the database manager exists, this returns 0 without
            // logging.
            if (Application.isPlaying && BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.HasInstance)
            {
                if (BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Purchase.PurchaseCatalog>() != null)
                {
                    Reward reward = BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Purchase.PurchaseCatalog>().GetDescription().GetReward(GetItemId(), Purchase.Consumable.XP);
                    // The reward value is cast to uint, so a missing reward gives 0.
                    return reward != null ? (uint)reward.Value : 0;
                }
                else
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "Purchase catalog is null!");
                }
            }
            return 0;
        }


        /// <summary>
        /// Indicates whether the item offers an instant rewards to player
        /// </summary>
        /// <returns>Return true if the item is in the instant reward list.</returns>
        public virtual bool IsInstantRewards()
        {
            if (Application.isPlaying && BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.HasInstance)
            {
                if (BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Purchase.PurchaseCatalog>() != null)
                {
                    return BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Purchase.PurchaseCatalog>().GetDescription().IsInstantRewards(GetItemId());
                }
                else
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "Purchase catalog is null!");
                }
            }
            return false;
        }

        /// <summary>
        /// Get the consumable state of a theme.
        /// </summary>
        /// <returns>Return the state.</returns>
        public ConsumableState GetConsumableState()
        {
            if (Application.isPlaying && BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.HasInstance)
            {
                if (BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Purchase.PurchaseCatalog>() != null)
                {
                    return BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Purchase.PurchaseCatalog>().GetDescription().GetConsumableState(GetItemId());
                }
                else
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "Purchase catalog is null!");
                }
            }
            // Unblockable is returned whenever the purchase catalog cannot be asked.
            return ConsumableState.Unblockable;
        }

        /// <summary>
        /// Gets a value indicating whether this item should be placed in inventory.
        /// </summary>
        /// <returns> True if the description is in the list and its value is true. </returns>
        public bool PlaceInInventory()
        {
            if (Application.isPlaying && BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.HasInstance)
            {
                if (BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Purchase.PurchaseCatalog>() != null)
                {
                    return BaseSceneSingleton<Core.FileSystem.DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Purchase.PurchaseCatalog>().GetDescription().PlaceInInventory(GetItemId());
                }
                else
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "Purchase catalog is null!");
                }
            }

            return false;
        }

        #endregion // IPurchasable implementation
    }
}
