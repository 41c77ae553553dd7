/*
 * Shows a vehicle's name on a tag and hides the tag when no vehicle can be resolved; each
 * Initialize overload returns whether the tag ended up visible. The race-selection overload goes
 * from the event ID to the story catalog's event description, then to its model-based vehicle
 * requirement and the vehicle catalog, and hands the resulting VehicleDescription to the
 * description overload.
 */
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.Core;
using Drasario.Core.FileSystem;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class CarRestrictionTag : IUITag
    {
        [SerializeField] private TextMeshProUGUI _text;
        
        /// <summary>
        /// Activates the tag before touching the text, so a missing _text reference still leaves it
        /// visible and returns true.
        /// </summary>
        public bool Initialize(in VehicleSaveData vehicleSaveData)
        {
            if (vehicleSaveData == null)
            {
                gameObject.SetActive(false);
                return false;
            }
            
            gameObject.SetActive(true);
            
            if (_text != null)
            {
                _text.text = GCU3VehicleNameHelper.ComputeVehicleName(in vehicleSaveData);
            }
            
            return true;
        }
        
        public bool Initialize(in VehicleDescription vehicleDescription)
        {
            if (vehicleDescription == null)
            {
                gameObject.SetActive(false);
                return false;
            }
            
            gameObject.SetActive(true);
            
            if (_text !=  null)
            {
                _text.text = GCU3VehicleNameHelper.ComputeVehicleName(in vehicleDescription);
            }
            
            return true;
        }

        public bool Initialize(in RaceSelectionDataElement raceSelectionDataElement)
        {
            // Any failed lookup hides the tag and returns false, and the text it showed before
            // stays in place.
            if(TryGetVehicleFilterModel(in raceSelectionDataElement, out ModelVehicleFilter vehicleFilterModel) == false)
            {
                gameObject.SetActive(false);
                return false;
            }

            // Only the first eligible model is named; TryGetVehicleFilterModel guarantees the list
            // is non-empty, so index 0 is in range.
            UniqueId firstVehicleModelID = vehicleFilterModel.EligibleVehicleModelUIDs[0];

            // The null-conditional turns an unknown model ID into a null description, which is
            // handled as a failure below.
            VehicleDescription vehicleDescription = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<VehicleCatalog>().FindVehicleModel(firstVehicleModelID)?.VehicleDescription;
            if (vehicleDescription == null)
            {
                gameObject.SetActive(false);
                return false;
            }

            return Initialize(vehicleDescription);
        }

        private static bool TryGetVehicleFilterModel(in RaceSelectionDataElement raceSelectionDataElement, out ModelVehicleFilter vehicleFilterModel)
        {
            StoryCatalogData storyCatalogData = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<StoryCatalog>().Data;

            UniqueId eventUniqueId = raceSelectionDataElement.EventUniqueId;
            // The Invalid check short-circuits before the catalog lookup.
            if (eventUniqueId == UniqueId.Invalid || storyCatalogData.TryGetEventDescription(eventUniqueId, out EventDescription eventDescription) == false)
            {
                vehicleFilterModel = null;
                return false;
            }

            // A requirement of any type other than ModelVehicleFilter yields null here and fails
            // the check below.
            vehicleFilterModel = eventDescription.VehicleRequirements as ModelVehicleFilter;

            return vehicleFilterModel != null && vehicleFilterModel.EligibleVehicleModelUIDs.Count > 0;
        }
    }
}
