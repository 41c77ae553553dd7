/*
 * Component that keeps a private list of vehicle selector data and exposes only its count, along
 * with a callback for vehicles dragged out and the selected vehicle's data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.UI.PerformanceShop
{
    public class UIVehicleSelector : MonoBehaviour
    {
        /// <summary>
        /// Readable anywhere but settable only within this assembly.
        /// </summary>
        public Action VehicleDraggedOut { get; internal set; }
        public VehicleSelectorData SelectedVehicleData { get; internal set; }

        /// <summary>
        /// The vehicles the selector lists.
        /// </summary>
        private readonly List<VehicleSelectorData> _vehicles = new List<VehicleSelectorData>();

        public int VehicleCount => _vehicles.Count;

        public event Action<VehicleSelectorData, UIVehicleSelector> OnVehicleSelected
        {
            add
            {

            }
            remove
            {

            }
        }
    }
}
