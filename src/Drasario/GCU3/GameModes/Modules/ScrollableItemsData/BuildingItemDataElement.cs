using Drasario.GCU3.UI;
using Cysharp.Threading.Tasks;
using Drasario.Core.Localization;
using Drasario.Game;
using Drasario.Game.Save;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Modules.ScrollableItemsData
{
    /// <summary>
    /// Represents a Building inside the Building bank.
    /// <para> It is storing all interfaces used by a ScrollableModule to customize its various Widgets(TitleUIWidget, ButtonUIWidget, etc.)</para>
    /// </summary>
    public class BuildingItemDataElement : IItemDataElement, ITitleUIDataProvider,
        IRightTextUIDataProvider, IBottomTextUIDataProvider, INegativeButtonUIDataProvider,
        IButtonHeightDataProvider, IDisabledButtonUIDataProvider, ILocalizedTooltipUIDataProvider, IFirstSelectableOverrideItemData
    {
        #region Public properties

        //ITitleUIDataProvider implementation
        public string TitleText => _buildingName;

        //IBottomTextUIDataProvider implementation
        /// <summary>
        /// Get the unlock building price or the locking icon depending the building lock status.
        /// </summary>
        public string BottomText => _lockStatus == BuildingLockStatus.Locked ? GCU3TextIcon.LOCKED : GetPriceText();

        //IRightTextUIDataProvider implementation
        public string RightText => _buildingCount;

        /// <summary>
        /// Delete clears this reference, so the property returns null afterwards.
        /// </summary>
        public GCU3BuildingSaveData BuildingSaveData => _buildingSaveData;

        //INegativeButtonUIDataProvider implementation
        /// <summary>
        /// Set true if the building lock status is BuildingLockStatus.Locked or if the player can't pay the building.
        /// </summary>
        public bool IsNegativeButton => _lockStatus == BuildingLockStatus.Locked || !GCU3CurrencyHelper.CanBuy(_price);

        /// <summary>
        /// A building counts as buyable only when it has at least one price entry; a null list also
        /// gives false.
        /// </summary>
        public bool IsBuyable => _price != null && _price.Count > 0;

        public IReadOnlyList<GCU3Currency> Price => _price;

        //IDisabledButtonUIDataProvider implementation
        public bool IsDisabledButton => LockStatus == BuildingLockStatus.Locked;

        //IButtonHeightDataProvider implementation
        public IButtonHeightDataProvider.Height ButtonHeight => IButtonHeightDataProvider.Height.Large;

        public BuildingLockStatus LockStatus => _lockStatus;

        // ILocalizedTooltipUIDataProvider implementation
        public bool EnableTooltip => !string.IsNullOrEmpty(_tooltipLocalizedKey);
        public string TooltipLocalizedKey => _tooltipLocalizedKey;
        #endregion Public properties

        #region Private members
        private GCU3BuildingSaveData _buildingSaveData = default;
        private string _buildingName = string.Empty;
        private string _buildingCount = string.Empty;
        private IReadOnlyList<GCU3Currency> _price = default;
        private BuildingLockStatus _lockStatus = default;
        private string _tooltipLocalizedKey = string.Empty;
        private bool _isFirstSelectableOverride = false;

        /// <summary>
        /// IFirstSelectableOverrideItemData implementation
        /// </summary>
        public bool IsFirstSelectedOverride
        {
            get => _isFirstSelectableOverride;
            set => _isFirstSelectableOverride = value;
        }
        #endregion Private members

        #region Public methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="buildingSaveData">The building save data.</param>
        /// <param name="buildingName">The building name.</param>
        /// <param name="instancesCount">The number of instances owned of this building.</param>
        /// <param name="prices">The prices to unlock the building.</param>
        /// <param name="lockStatus">The building lock status.</param>
        /// <param name="tooltipLocalizedKey">The localized key of the tooltip.</param>
        /// <param name="isFirstSelectedOverride">Whether this item overrides the first selection.</param>
        public BuildingItemDataElement(GCU3BuildingSaveData buildingSaveData, string buildingName, int instancesCount, IReadOnlyList<GCU3Currency> prices, BuildingLockStatus lockStatus, string tooltipLocalizedKey, bool isFirstSelectedOverride)
        {
            _buildingSaveData = buildingSaveData;
            _buildingName = buildingName;
            _price = prices;
            _lockStatus = lockStatus;
            _tooltipLocalizedKey = tooltipLocalizedKey;
            _isFirstSelectableOverride = isFirstSelectedOverride;

            // A count of zero leaves the right text empty instead of showing "x0"; for example a
            // count of 3 shows "x3".
            if (instancesCount != 0)
            {
                _buildingCount = string.Format("x{0}", instancesCount);
            }
        }

        /// <summary>
        /// Reset this data item reference
        /// </summary>
        public override void Delete()
        {
            _buildingSaveData = null;
        }
        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Get the unlock building price when the building is not locked
        /// </summary>
        private string GetPriceText()
        {
            // The wallet is read on every call, so the colouring of each price follows the
            // player's current currencies.
            GCU3WalletSaveData currentWallet = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet;

            StringBuilder priceStringBuilder = new StringBuilder();
            for (int i = 0, count = _price.Count; i < count; ++i)
            {
                GCU3Currency price = _price[i];
                // Each currency is checked on its own, so a multi-currency price can show some
                // parts affordable and others not.
                bool currencyUpgradable = GCU3CurrencyHelper.CanBuy(currentWallet.Currencies, price);
                priceStringBuilder.Append(price.Format(CurrencyFormatStyle.HTMLColor, currencyUpgradable));

                // Entries are joined by single spaces with no trailing separator; two prices give
                // "A B".
                if (i < count - 1)
                {
                    priceStringBuilder.Append(" ");
                }
            }

            return priceStringBuilder.ToString();
        }
        #endregion Private methods

        #region Nested types

        /// <summary>
        /// Lock status of a building
        /// </summary>
        public enum BuildingLockStatus
        {
            /// <summary>
            /// The order of members fixes their integer values, and default(BuildingLockStatus) is
            /// Locked.
            /// </summary>
            Locked,
            Buyable,
            Equip,
            Equipped,
        }
        #endregion Nested types
    }
}
