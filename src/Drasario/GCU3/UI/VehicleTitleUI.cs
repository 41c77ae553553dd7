/*
 * Sets the constructor and vehicle name texts of a vehicle title, either from a live VehicleActor
 * or from save data with a constructor name supplied by the caller. In both cases
 * GCU3VehicleNameHelper computes the vehicle name from save data.
 */
using Drasario.Core;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class VehicleTitleUI : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _carConstructorTitleText;
        [SerializeField]
        private TextMeshProUGUI _vehicleTitleText;

        public void Initialize(VehicleActor vehicleActor)
        {
            _carConstructorTitleText.text = vehicleActor.VehicleModel.VehicleDescription.Gameplay.Constructor.Name;
            _vehicleTitleText.text = GCU3VehicleNameHelper.ComputeVehicleName(vehicleActor.SaveData);
        }

        /// <summary>
        /// Takes the constructor name from the caller instead of reading it from the vehicle
        /// description.
        /// </summary>
        public void Initialize(VehicleSaveData vehicleSaveData, string constructorName)
        {
            _carConstructorTitleText.text = constructorName;
            _vehicleTitleText.text = GCU3VehicleNameHelper.ComputeVehicleName(vehicleSaveData);
        }
    }

}
