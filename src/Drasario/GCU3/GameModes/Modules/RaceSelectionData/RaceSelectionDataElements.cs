/*
 * Small data holders for the race-selection menus: a travel entry pairing a title key with a
 * destination country, a page carrying a localized title key, a mutable record of the last chosen
 * vehicle, and a vehicle list item. The travel entry is what a module's Travel reads to pick the
 * country. The vehicle item computes its title from the saved vehicle each time it is read.
 */
using Drasario.Core;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;
using System;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public class TravelSelectionDataElement : IItemDataElement, ILocalizedTitleUIDataProvider
    {
        public string TitleLocalizedKey { get { return _titleLocalizedKey; } }
        public UniqueId CountryUidToTravelTo { get { return _countryUidToTravelTo; } }

        private string _titleLocalizedKey = string.Empty;
        /// <summary>
        /// The constructor overwrites both field defaults, so these initial values are never
        /// observed through the properties.
        /// </summary>
        private UniqueId _countryUidToTravelTo = UniqueId.Invalid;

        public TravelSelectionDataElement(in string titleLocalizedKey, UniqueId countryUidToTravelTo)
        {
            _titleLocalizedKey = titleLocalizedKey;
            _countryUidToTravelTo = countryUidToTravelTo;
        }

        /// <summary>
        /// Holds no references needing release, so deletion has nothing to clear.
        /// </summary>
        public override void Delete()
        {
        }
    }

    public class LocalizedTitlePageData : IPageData, ILocalizedTitleUIDataProvider
    {
        private string _titleLocalizedKey;
        public string TitleLocalizedKey { get { return _titleLocalizedKey; } }

        public LocalizedTitlePageData(in string titleLocalizedKey)
        {
            _titleLocalizedKey = titleLocalizedKey;
        }

        public override void Delete()
        {
        }
    }

    /// <summary>
    /// Starts with UniqueId.Invalid and a false career flag; both are plain settable values with no
    /// validation.
    /// </summary>
    public sealed class LastVehicleSelectedData
    {
        public bool IsCareerVehicle
        {
            get { return _isCareerVehicle; }
            set { _isCareerVehicle = value; }
        }

        public UniqueId VehicleModelUid
        {
            get { return _vehicleModelUid; }
            set { _vehicleModelUid = value; }
        }

        private UniqueId _vehicleModelUid = UniqueId.Invalid;
        private bool _isCareerVehicle = false;
    }

    /// <summary>
    /// The career builder creates these with both flags false and no player index.
    /// </summary>
    public class VehicleSelectionDataElement : IItemDataElement, ITitleUIDataProvider, IUsedButtonUIDataProvider, IPlayerSelectionDataProvider, IFirstSelectableOverrideItemData
    {
        public virtual GCU3VehicleSaveData VehicleSaveData { get { return _vehicleSaveData; } }
        public virtual string TitleText
        {
            get
            {
                // Computed on every read rather than cached, going through the virtual
                // VehicleSaveData so a subclass can substitute the vehicle it names.
                return GCU3VehicleNameHelper.ComputeVehicleName(VehicleSaveData);
            }
        }

        /// <summary>
        /// Reports the isCurrentVehicle value given at construction.
        /// </summary>
        public bool IsUsedButton { get { return _isCurrentVehicle; } }

        public System.Nullable<int> SpecificPlayerIndex { get { return _specificPlayerIndex; } }

        /// <summary>
        /// The only flag that stays settable after construction.
        /// </summary>
        public bool IsFirstSelectedOverride { get { return _isFirstSelectedOverride; } set { _isFirstSelectedOverride = value; } }

        public VehicleSelectionDataElement(in GCU3VehicleSaveData vehicleSaveData, in bool isCurrentVehicle = false, in bool isFirstSelectedOverride = false, in System.Nullable<int> specificPlayerIndex = null)
        {
            _vehicleSaveData = vehicleSaveData;
            _isCurrentVehicle = isCurrentVehicle;
            _isFirstSelectedOverride = isFirstSelectedOverride;
            _specificPlayerIndex = specificPlayerIndex;
        }

        /// <summary>
        /// Clears the save data and player index; the two boolean flags keep their values.
        /// </summary>
        public override void Delete()
        {
            _vehicleSaveData = null;
            _specificPlayerIndex = null;
        }

        private GCU3VehicleSaveData _vehicleSaveData;
        private bool _isCurrentVehicle;
        private bool _isFirstSelectedOverride;
        private System.Nullable<int> _specificPlayerIndex;

    }
}
