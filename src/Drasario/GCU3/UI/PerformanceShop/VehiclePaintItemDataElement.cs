/*
 * Describes one paint palette entry in a scrollable shop list and answers the UI's provider
 * interfaces from its lock status and prices. A buyable entry shows its prices, each formatted
 * against the player's wallet. A locked entry shows the lock icon, and equip or equipped entries
 * show no right text. The entry is drawn as a negative button when locked or when its prices
 * cannot be afforded, and the equipped entry is both marked used and chosen as the first
 * selection.
 */
using System.Collections.Generic;
using System.Text;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Game;
using Drasario.Game.Save;
using static Drasario.GCU3.Catalogs.TypedPalettes;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Localization;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class VehiclePaintItemDataElement : IItemDataElement, IButtonHeightDataProvider, IFirstSelectableOverrideItemData, INegativeButtonUIDataProvider, IPaintPreviewUIDataProvider, IRightTextUIDataProvider, ITitleUIDataProvider, IUsedButtonUIDataProvider
    {
        private VehiclePaintPalette _vehiclePaintPalette = null;
        private UniqueId _vehicleDescriptionUniqueId = UniqueId.Invalid;

        private VehiclePartItemDataElement.VehiclePartLockStatus _vehiclePaintLockStatus;

        private PaletteType _paletteType = PaletteType.Standard;
        private IReadOnlyList<GCU3Currency> _prices;
        private bool _showNameText;

        /// <summary>
        /// All arguments are stored as given. Prices should be non-null whenever the status is
        /// Buyable, because RightText and IsNegativeButton read them then.
        /// </summary>
        public VehiclePaintItemDataElement(in VehiclePaintPalette vehiclePaintPalette, in VehiclePartItemDataElement.VehiclePartLockStatus vehiclePartLockStatus,
            in UniqueId vehicleDescriptionId, in IReadOnlyList<GCU3Currency> prices, in PaletteType paletteType, bool showNameText = false)
        {
            _vehiclePaintPalette = vehiclePaintPalette;
            _vehiclePaintLockStatus = vehiclePartLockStatus;
            _prices = prices;
            _showNameText = showNameText;
            _paletteType = paletteType;
            _vehicleDescriptionUniqueId = vehicleDescriptionId;
        }

        /// <summary>
        /// Empty unless showNameText was true. Otherwise it returns the localized palette name,
        /// falling back to the palette's ToString when that name is null or whitespace.
        /// </summary>
        public string TitleText
        {
            get
            {
                if (!_showNameText)
                {
                    return string.Empty;
                }

                string name = _vehiclePaintPalette.GetLocalizedName();
                return !name.IsNullOrWhiteSpace() ? name : _vehiclePaintPalette.ToString();
            }
        }

        public VehiclePaintPalette PaintPalette => _vehiclePaintPalette;
        /// <summary>
        /// Paint settings of the first zoned paint, or null when the palette is missing, has no
        /// zoned paints, or has a null link along that chain.
        /// </summary>
        public Drasario.Racing.Catalogs.IPaintSettings PaintSettings => _vehiclePaintPalette?.ZonedPaints.Count > 0 ? _vehiclePaintPalette?.ZonedPaints[0]?.PaintDescription?.PaintSettings : null;
        public UniqueId VehicleDescriptionId => _vehicleDescriptionUniqueId;
        /// <summary>
        /// Settable. RightText, IsNegativeButton, IsFirstSelectedOverride and IsUsedButton all read
        /// the current value, so a change shows on their next read.
        /// </summary>
        public VehiclePartItemDataElement.VehiclePartLockStatus LockStatus { get => _vehiclePaintLockStatus; set { _vehiclePaintLockStatus = value; } }
        public IReadOnlyList<GCU3Currency> Prices => _prices;

        /// <summary>
        /// For example, with two prices and a wallet that covers only the first, this returns the
        /// first price formatted as affordable, a space, then the second formatted as not
        /// affordable. With an empty price list it returns an empty string.
        /// </summary>
        public string RightText
        {
            get
            {
                ItemLocalizationBank localizationBank = DatabaseManager.Instance.GetScriptableObject<ItemLocalizationBank>();
                switch (_vehiclePaintLockStatus)
                {
                    case VehiclePartItemDataElement.VehiclePartLockStatus.Buyable:
                        // The wallet is read again on every get, so affordability follows the
                        // current balance.
                        GCU3WalletSaveData availableMoney = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet;
                        StringBuilder priceString = new StringBuilder();
                        for (int i = 0; i < _prices.Count; ++i)
                        {
                            bool canBuy = GCU3CurrencyHelper.CanBuy(availableMoney.Currencies, _prices[i]);
                            GCU3Currency price = _prices[i];
                            priceString.Append(price.Format(CurrencyFormatStyle.Full, canBuy));

                            // A space separates prices, with none after the last.
                            if (i < _prices.Count - 1)
                            {
                                priceString.Append(' ');
                            }
                        }
                        return priceString.ToString();
                    case VehiclePartItemDataElement.VehiclePartLockStatus.Locked:
                        return GCU3TextIcon.LOCKED;
                    case VehiclePartItemDataElement.VehiclePartLockStatus.Equip:
                        return string.Empty;
                    case VehiclePartItemDataElement.VehiclePartLockStatus.Equipped:
                        return string.Empty;
                    default:
                        return string.Empty;
                }
            }
        }

        public PaletteType PaletteType => _paletteType;

        public IButtonHeightDataProvider.Height ButtonHeight => IButtonHeightDataProvider.Height.Small;

        public bool IsNegativeButton
        {
            get
            {
                if (_vehiclePaintLockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Locked)
                {
                    return true;
                }
                // Uses the CanBuy overload that takes only the price list, whereas RightText
                // checks each price against the wallet on its own.
                if (_vehiclePaintLockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Buyable && !GCU3CurrencyHelper.CanBuy(_prices))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True only for the Equipped status, which makes the equipped paint the first selected
        /// entry.
        /// </summary>
        public bool IsFirstSelectedOverride => _vehiclePaintLockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Equipped;

        public bool IsUsedButton => _vehiclePaintLockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Equipped;

        /// <summary>
        /// Drops the palette and price references; the id, lock status and palette type fields keep
        /// their values.
        /// </summary>
        public override void Delete()
        {
            _vehiclePaintPalette = null;
            _prices = null;
        }
    }
}
