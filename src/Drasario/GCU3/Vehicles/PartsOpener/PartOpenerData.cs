/*
 * Serializable pairing of a vehicle model id, linked to VehicleModel entries and defaulting to
 * UniqueId.Invalid, with a CarPartOpenerParameters value.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Vehicles.PartsOpener
{
    [Serializable]
    public class PartOpenerData
    {
        [SerializeField, UniqueIdLinker(typeof(VehicleModel))]
        private UniqueId _modelId = UniqueId.Invalid;

        [SerializeField] private CarPartOpenerParameters _carPartOpenerParameters;
        
        public UniqueId ModelId => _modelId;
        public CarPartOpenerParameters CarPartOpenerParameters => _carPartOpenerParameters;
    }
}
