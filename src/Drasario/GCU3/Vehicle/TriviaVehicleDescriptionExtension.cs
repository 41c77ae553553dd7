/*
 * A VehicleDescription extension carrying one serialized localized string, exposed as LoreText and
 * initialized to a new LocalizedString instance.
 */
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Core.Localization;

namespace Drasario.GCU3.Vehicle
{
    public sealed class TriviaVehicleDescriptionExtension : IDescriptionExtension<VehicleDescription>
    {
        #region PUBLIC PROPERTIES
        public LocalizedString LoreText => _loreText;
        #endregion

        #region DTDSERIALIZEFIELD
        [DtdSerializeField]
        private LocalizedString _loreText = new LocalizedString();
        #endregion
    }
}
