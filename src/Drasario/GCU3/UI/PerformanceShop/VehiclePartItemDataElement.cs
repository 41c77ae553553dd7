/*
 * Describes one vehicle part entry in a scrollable list. It stores the part, its lock status, its
 * prices, the tooltip info and the required workshop level. From these it derives the title,
 * bottom text, button style, first selection and tooltip. The lock status drives most outputs.
 * Locked gives the lock icon, a disabled and negative button and an enabled tooltip. Buyable gives
 * formatted prices, a large button, and a negative button when the player can't afford it. Equip
 * and Equipped give empty bottom text and a normal height, and Equipped is marked as used and
 * selected first. Delete drops the part and the price list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class VehiclePartItemDataElement : IItemDataElement, IFirstSelectableOverrideItemData,
        ITitleUIDataProvider, IBottomTextUIDataProvider, IButtonHeightDataProvider,
        IUsedButtonUIDataProvider, IDisabledButtonUIDataProvider, INegativeButtonUIDataProvider,
        ITooltipUIDataProvider
    {
        /// <summary>
        /// Undefined has no case in BottomText, so it logs an error there, and ButtonHeight treats
        /// it as Large.
        /// </summary>
        public enum VehiclePartLockStatus
        {
            Locked,
            Buyable,
            Equip,
            Equipped,
            Undefined
        }

        private VehiclePart _vehiclePart;
        private VehiclePartLockStatus _vehiclePartLockStatus;
        private IReadOnlyList<GCU3Currency> _prices;
        private VehiclePartItemDataElementInfos _infos;
        private int _requiredWorkshopLevel;
        /// <summary>
        /// The prices list is stored by reference, not copied.
        /// </summary>
        public VehiclePartItemDataElement(in VehiclePart vehiclePart,  in VehiclePartLockStatus vehiclePartLockStatus, in IReadOnlyList<GCU3Currency> prices, in VehiclePartItemDataElementInfos infos, int requiredWorkshopLevel)
        {
            _vehiclePart = vehiclePart;
            _vehiclePartLockStatus = vehiclePartLockStatus;
            _prices = prices;
            _infos = infos;
            _requiredWorkshopLevel = requiredWorkshopLevel;
        }
        
        public string TitleText
        {
            get
            {
                // The part is null after Delete. Otherwise the title uses the localized name text
                // when it is not blank and falls back to GetLocalizedName.
                if (_vehiclePart is null)
                    return string.Empty;
                
                string vehiclePartLocalizedNameText = _vehiclePart.LocalizedName.Text;
                if (!vehiclePartLocalizedNameText.IsNullOrWhiteSpace())
                    return vehiclePartLocalizedNameText;

                return _vehiclePart.GetLocalizedName();
            }
        }
        public string BottomText
        {
            get
            {
                switch (_vehiclePartLockStatus)
                {
                    case VehiclePartLockStatus.Buyable:
                        // The wallet is read on every get, so the colouring follows the player's
                        // current currencies.
                        var wallet = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet;
                        StringBuilder formattedCurrency = new StringBuilder();
                        // Prices are joined with two spaces: two prices A and B give "A  B", and
                        // an empty list gives an empty string.
                        for (int i = 0, length = _prices.Count; i < length; ++i)
                        {
                            GCU3Currency price = _prices[i];
                            // Affordability is checked for each currency against the wallet, while
                            // IsNegativeButton checks the whole list through the other CanBuy
                            // overload.
                            bool isEnough = GCU3CurrencyHelper.CanBuy(wallet.Currencies, price);
                            formattedCurrency.Append(price.Format(Drasario.Game.CurrencyFormatStyle.FrontEndPurchase, isEnough));
                            if (i < length - 1)
                                formattedCurrency.Append("  ");
                        }
                        return formattedCurrency.ToString();
                    case VehiclePartLockStatus.Locked:
                        return GCU3TextIcon.LOCKED;
                    case VehiclePartLockStatus.Equip:
                        return string.Empty;
                    case VehiclePartLockStatus.Equipped:
                        return string.Empty;
                    default:
                        // Reached by Undefined or by any value outside the enum.
                        IDrasarioLogger.LogError<GCU3Tags.UI>($"Unknow type {_vehiclePartLockStatus.ToString()}");
                        return string.Empty;
                }
            }
        }
        public VehiclePartLockStatus LockStatus => _vehiclePartLockStatus;
        public VehiclePart VehiclePart => _vehiclePart;
        public IReadOnlyList<GCU3Currency> Prices => _prices;
        public bool IsUsedButton => _vehiclePartLockStatus == VehiclePartLockStatus.Equipped;
        public bool IsDisabledButton => _vehiclePartLockStatus == VehiclePartLockStatus.Locked;

        /// <summary>
        /// Locked is always negative. Buyable is negative only when the prices can't be paid.
        /// Equip, Equipped and Undefined are never negative.
        /// </summary>
        public bool IsNegativeButton
        {
            get
            {
                if (_vehiclePartLockStatus == VehiclePartLockStatus.Locked)
                    return true;
    
                if (_vehiclePartLockStatus == VehiclePartLockStatus.Buyable)
                    return !GCU3CurrencyHelper.CanBuy(_prices);
    
                return false;
            }
        }

        /// <summary>
        /// Locked, Buyable and Undefined all get the large height.
        /// </summary>
        public IButtonHeightDataProvider.Height ButtonHeight
        {
            get
            {
                if (_vehiclePartLockStatus == VehiclePartLockStatus.Equipped || _vehiclePartLockStatus == VehiclePartLockStatus.Equip)
                    return IButtonHeightDataProvider.Height.Normal;
                return IButtonHeightDataProvider.Height.Large;
            }
        }
        
        public bool IsFirstSelectedOverride
        {
            get
            {
                return _vehiclePartLockStatus == VehiclePartLockStatus.Equipped;
            }
        }

        /// <summary>
        /// Every "%%level%%" in the locked text is replaced by the required level; with level 3,
        /// "Needs level %%level%%" becomes "Needs level 3". The text is built even when
        /// EnableTooltip is false.
        /// </summary>
        public string TooltipText
        {
            get
            {
                StringBuilder tooltipText = new StringBuilder();
                tooltipText.Append(_infos.VehiclePartLockedText.Text);
                tooltipText.Replace("%%level%%", _requiredWorkshopLevel.ToString());
                
                return tooltipText.ToString();
            }
        }

        public bool EnableTooltip
        {
            get { return _vehiclePartLockStatus == VehiclePartLockStatus.Locked; }
        }

        /// <summary>
        /// After this call TitleText returns an empty string.
        /// </summary>
        public override void Delete()
        {
            _vehiclePart = null;
            _prices = null;
        }
    }
}
