using System;
using UnityEngine;

namespace Drasario.UI.PerformanceShop
{
    public class UIVehicleSelector : MonoBehaviour
    {
        /// <summary>
        /// Only the assembly can set these.
        /// </summary>
        public Action VehicleDraggedOut { get; internal set; }
        public VehicleSelectorData SelectedVehicleData { get; internal set; }

        /// <summary>
        /// Add and remove do nothing, so handlers are never stored or called.
        /// </summary>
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
