/*
 * Represents one passive level of a building blueprint as a row in a scrollable item list. It
 * decides whether that level is locked, buyable or owned from how many engineers the engineers
 * module reports as assigned to the building. The status is recomputed in the constructor and on
 * every BottomText read. The button, tooltip and negative flags read the cached status, so they
 * reflect the most recent refresh. Buyable rows show a one-engineer price, and the number of free
 * engineers decides the negative-button state and is passed to the price formatting.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Tools;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class PassiveItemDataElement : IItemDataElement,
        ILocalizedTitleUIDataProvider, IBottomTextUIDataProvider, IButtonHeightDataProvider,
        IUsedButtonUIDataProvider, IDisabledButtonUIDataProvider, INegativeButtonUIDataProvider, ILocalizedTooltipUIDataProvider
    {
        /// <summary>
        /// Status of this row's level against the assigned-engineer count; RefreshCurrentState
        /// gives the mapping.
        /// </summary>
        public enum PassiveLockStatus
        {
            Locked,
            Buyable,
            Owned
        }

        private EngineersAssignementGamemodeModule _engineersGamemodeModule;
        private BuildingBlueprintRanked _buildingBlueprintRanked;
        private PassivesBlueprintExtension.PassiveData _currentPassiveData;
        private PassiveDescription _passiveDescription;

        /// <summary>
        /// Cached result of the last RefreshCurrentState; the button and tooltip properties read it
        /// directly without refreshing.
        /// </summary>
        private PassiveLockStatus _lockStatus;

        public string TitleLocalizedKey => _passiveDescription.Passive.GetLocalizedTitle().Identifier;
        public string BottomText
        {
            get
            {//always refresh in case engineers number have changed.
                RefreshCurrentState();
                switch (_lockStatus)
                {
                    case PassiveLockStatus.Locked:
                        {
                            return GCU3TextIcon.LOCKED;
                        }
                    case PassiveLockStatus.Buyable:
                        {
                            return GetBuyableText();
                        }
                    case PassiveLockStatus.Owned:
                        {
                            return GCU3TextIcon.POSSESSED;
                        }
                }
                // Reached only for a status outside the three listed cases, which yields an empty
                // label.
                return string.Empty;
            }
        }

        public PassiveLockStatus LockStatus => _lockStatus;
        public PassiveDescription PassiveDescription => _passiveDescription;
        /// <summary>
        /// The passive level this row stands for, compared with the assigned-engineer count.
        /// </summary>
        public int Level => _currentPassiveData.Level;

        /// <summary>
        /// These flags read _lockStatus without refreshing, so after engineers change they keep the
        /// old status until BottomText is read again.
        /// </summary>
        public bool IsUsedButton => _lockStatus == PassiveLockStatus.Owned;
        public IButtonHeightDataProvider.Height ButtonHeight => IButtonHeightDataProvider.Height.Large;
        public bool IsDisabledButton => _lockStatus == PassiveLockStatus.Locked;
        public bool IsNegativeButton => GetIsNegativeButton();
        public bool EnableTooltip => _lockStatus == PassiveLockStatus.Locked;
        public string TooltipLocalizedKey => _tooltipLocalizedKey;

        /// <summary>
        /// Overwritten by the constructor argument, and only surfaced while EnableTooltip is true,
        /// that is for Locked rows.
        /// </summary>
        private string _tooltipLocalizedKey = string.Empty;

        public PassiveItemDataElement(in BuildingBlueprintRanked currentBuildingBlueprint, in PassivesBlueprintExtension.PassiveData currentPassiveData, in EngineersAssignementGamemodeModule engineersGamemodeModule, in PassiveDescription passiveDescription, in string tooltipLocalizedKey)
        {
            _buildingBlueprintRanked = currentBuildingBlueprint;
            _currentPassiveData = currentPassiveData;
            _engineersGamemodeModule = engineersGamemodeModule;
            _passiveDescription = passiveDescription;
            _tooltipLocalizedKey = tooltipLocalizedKey;

            // Sets an initial status so that the flag properties are valid before BottomText is
            // ever read.
            RefreshCurrentState();
        }

        /// <summary>
        /// Maps the number of engineers assigned to this building onto the row's status. For
        /// example, with 2 engineers assigned, levels 1 and 2 are Owned, level 3 is Buyable, and
        /// level 4 and above are Locked.
        /// </summary>
        private void RefreshCurrentState()
        {
            // If the module has no entry for the building, the count stays 0, so level 1 becomes
            // Buyable and every higher level Locked.
            int currentPassiveLevel = 0;
            if (_engineersGamemodeModule.TryGetEngineersAssignedOnGivenBuilding(_buildingBlueprintRanked.UniqueId, out IReadOnlyList<UniqueId> listOfAssignedEngineer))
            {
                currentPassiveLevel = listOfAssignedEngineer.Count;
            }

            if (_currentPassiveData.Level <= currentPassiveLevel)
            {
                _lockStatus = PassiveLockStatus.Owned;
            }
            else if (_currentPassiveData.Level == currentPassiveLevel + 1)
            {
                _lockStatus = PassiveLockStatus.Buyable;
            }
            else
            {
                _lockStatus = PassiveLockStatus.Locked;
            }
        }

        /// <summary>
        /// Builds the price label for a single engineer, taking the engineer currency id from the
        /// CurrencyTypeDataMapper in the database; the free-engineer check is passed as the
        /// formatter's last argument.
        /// </summary>
        private string GetBuyableText()
        {
            CurrencyTypeDataMapper currencyTypeDataMapper = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataMapper>();
            return GCU3StringFormattingHelper.FormatGCU3Currency(new GCU3Currency(1, currencyTypeDataMapper.EngineerUid), Drasario.Game.CurrencyFormatStyle.IconSmaller, HasEnougthEngineer());
        }

        /// <summary>
        /// Owned is never negative and Locked always is; a Buyable row is negative only when no
        /// engineer is free.
        /// </summary>
        private bool GetIsNegativeButton()
        {
            if (_lockStatus == PassiveLockStatus.Owned)
            {
                return false;
            }
            if (_lockStatus == PassiveLockStatus.Locked)
            {
                return true;
            }
            return HasEnougthEngineer() == false;
        }

        /// <summary>
        /// True when the module reports at least one free engineer, matching the fixed price of one
        /// used in GetBuyableText; false once the module reference has been cleared.
        /// </summary>
        private bool HasEnougthEngineer()
        {
            if (_engineersGamemodeModule == null)
            {
                return false;
            }
            List<UniqueId> allFreeEngineer = _engineersGamemodeModule.GetAllFreeEngineers();
            int numberOfFreeEngineer = allFreeEngineer.Count;

            int price = 1;
            return numberOfFreeEngineer >= price;
        }

        /// <summary>
        /// Drops every reference the element holds; TitleLocalizedKey, BottomText and Level
        /// dereference these fields, so the element should not be read after this call.
        /// </summary>
        public override void Delete()
        {
            _engineersGamemodeModule = null;
            _buildingBlueprintRanked = null;
            _currentPassiveData = null;
            _passiveDescription = null;
        }
    }
}
