using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Vehicle.Configuration
{
    /// <summary>
    /// IMPORTANT: IF YOU ADD ANYTHING TO THIS SERIALIZED CLASS, YOU NEED TO CONVERT IT TO DTO !!!
    /// </summary>
    /// Not using GCU3VehicleAssemblyData as it's a pain to remove the useless bits and randomization for now
    [System.Serializable]
    [UseVisualElements]
    public sealed class VehicleConfigurationPart
    {
        public UniqueId PartTypeUniqueId => _partTypeUniqueId;
        public UniqueId PartUniqueId => _partUniqueId;

        /// <summary>
        /// Defaults to UniqueId.Invalid so an instance built by serialization without data reads as
        /// "no part type" rather than an arbitrary id.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private UniqueId _partTypeUniqueId = UniqueId.Invalid;

        [DtdSerializeField]
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePart))]
        private UniqueId _partUniqueId = UniqueId.Invalid;

        /// <summary>
        /// Stores both ids as given, with no check that either is valid or that the part belongs to
        /// the part type.
        /// </summary>
        public VehicleConfigurationPart(UniqueId partTypeUniqueId, UniqueId partUniqueId)
        {
            _partTypeUniqueId = partTypeUniqueId;
            _partUniqueId = partUniqueId;
        }
    }
}
