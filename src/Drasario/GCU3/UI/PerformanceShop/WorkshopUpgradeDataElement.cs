/*
 * Describes one workshop upgrade entry in a scrollable list. It combines serialized upgrade data
 * (two localized strings and a level) with a lock status borrowed from VehiclePartItemDataElement,
 * a price list and an optional tooltip key. Title, description and tooltip are exposed as
 * localization keys, not resolved text. It differs from the vehicle part element in three ways.
 * Prices are joined by a single space. Equip has no bottom-text case. The negative flag ignores
 * affordability.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.Game.Save;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using UnityEngine;

namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class WorkshopUpgradeDataElement : IItemDataElement,
        ILocalizedTitleUIDataProvider, IBottomTextUIDataProvider, IButtonHeightDataProvider,
        IUsedButtonUIDataProvider, IDisabledButtonUIDataProvider, INegativeButtonUIDataProvider,
        ILocalizedTooltipUIDataProvider
    {
        /// <summary>
        /// Serializable so it can be edited in the inspector. As a struct, it is copied into the
        /// element by value.
        /// </summary>
        [Serializable]
        public struct WorkshopUpgradeData
        {
            [SerializeField] public LocalizedString UpgradeLocalizedStringDescriptionTitleKey;
            [SerializeField] public LocalizedString UpgradeLocalizedStringDescriptionSecundaryKey;
            [SerializeField] public int UpgradeLevel;
        }
        private WorkshopUpgradeData _upgradeData;
        private VehiclePartItemDataElement.VehiclePartLockStatus _lockStatus;
        /// <summary>
        /// Starts as an empty list, but the constructor replaces it with the caller's list, kept by
        /// reference. Price returns that same list.
        /// </summary>
        public List<GCU3Currency> _price = new List<GCU3Currency>();
        /// <summary>
        /// Only each LocalizedString's identifier is exposed, not its text.
        /// </summary>
        public string TitleLocalizedKey => _upgradeData.UpgradeLocalizedStringDescriptionTitleKey.Identifier;
        public string DescriptionLocalizedKey => _upgradeData.UpgradeLocalizedStringDescriptionSecundaryKey.Identifier;

        public int UpgradeLevel => _upgradeData.UpgradeLevel;

        public VehiclePartItemDataElement.VehiclePartLockStatus LockStatus => _lockStatus;
        public List<GCU3Currency> Price => _price;

        public string BottomText
        {
            get
            {
                switch (_lockStatus)
                {
                    case VehiclePartItemDataElement.VehiclePartLockStatus.Buyable:
                        var wallet = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Wallet;
                        StringBuilder formattedCurrency = new StringBuilder();
                        // Prices are joined with one space: A and B give "A B", and an empty list
                        // gives an empty string.
                        for (int i = 0, length = _price.Count; i < length; ++i)
                        {
                            GCU3Currency price = _price[i];
                            // Each price is coloured by whether the wallet, read fresh on each
                            // get, can pay that currency.
                            bool isEnough = GCU3CurrencyHelper.CanBuy(wallet.Currencies, price);
                            formattedCurrency.Append(price.Format(Drasario.Game.CurrencyFormatStyle.FrontEndPurchase, isEnough));
                            if (i < length - 1)
                                formattedCurrency.Append(" ");
                        }
                        return formattedCurrency.ToString();
                    case VehiclePartItemDataElement.VehiclePartLockStatus.Locked:
                        return GCU3TextIcon.LOCKED;
                    // Equip has no case here, so it reaches the default branch, which logs an
                    // error and returns empty text.
                    case VehiclePartItemDataElement.VehiclePartLockStatus.Equipped:
                        return string.Empty;
                    default:
                        IDrasarioLogger.LogError<GCU3Tags.UI>($"Unknow type {_lockStatus.ToString()}");
                        return string.Empty;
                }
            }
        }

        public bool IsUsedButton => _lockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Equipped;
        public bool IsDisabledButton => _lockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Locked;
        /// <summary>
        /// Only Locked is negative. A Buyable upgrade the player can't afford is not marked
        /// negative.
        /// </summary>
        public bool IsNegativeButton => _lockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Locked;
        
        public IButtonHeightDataProvider.Height ButtonHeight
        {
            get
            {
                // Locked, Buyable and Undefined get the large height.
                if (_lockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Equipped || _lockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Equip)
                    return IButtonHeightDataProvider.Height.Normal;
                return IButtonHeightDataProvider.Height.Large;
            }
        }
        public bool EnableTooltip => _lockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Locked;
        public string TooltipLocalizedKey => _tooltipLocalizedKey;
        /// <summary>
        /// Defaults to empty, as does the constructor's optional argument.
        /// </summary>
        private string _tooltipLocalizedKey = string.Empty;

        public WorkshopUpgradeDataElement(in WorkshopUpgradeData upgradeData, in VehiclePartItemDataElement.VehiclePartLockStatus lockStatus, 
            in List<GCU3Currency> price, in string tooltipLocalizedKey = "")
        {
            _upgradeData = upgradeData;
            _lockStatus = lockStatus;
            _price = price;
            _tooltipLocalizedKey = tooltipLocalizedKey;
        }
        /// <summary>
        /// Nothing is released. The data, the price list and the tooltip key stay in place.
        /// </summary>
        public override void Delete()
        {
        }
    }
}
