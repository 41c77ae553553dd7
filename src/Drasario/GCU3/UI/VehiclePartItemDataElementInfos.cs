using Drasario.Common;
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Class containing elements that will be shared to all VehiclePartItemDataElement, this way has been chosen to save RAM
    /// </summary>
    [UseVisualElements]
    public sealed class VehiclePartItemDataElementInfos : ScriptableObject
    {
        [SerializeField]
        private LocalizedString _vehiclePartLockedText = default;
        /// <summary>
        /// One shared asset holds this text so every part element uses the same instance.
        /// </summary>
        public LocalizedString VehiclePartLockedText => _vehiclePartLockedText;
    }
}
