using Drasario.Core;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class VehicleCatalogData : IVehicleCatalogData<VehicleCatalogData, VehicleDescription, VehicleCatalogConfigurationDescription, VehicleCatalog>
    {
        /// <summary>
        /// Model index across all descriptions; null until first requested and reset by Clear.
        /// </summary>
        private Dictionary<UniqueId, VehicleModel> _modelsByUniqueId;

        /// <summary>
        /// Per desription vehicle model access, usefull for testing only
        /// </summary>
        /// <param name="vehicleModelUniqueId"></param>
        /// <param name="vehicleModel"></param>
        /// <returns></returns>
        public override bool TryGetVehicleModel(UniqueId vehicleModelUniqueId, out VehicleModel vehicleModel)
        {
            // create model dictionary only on is usage, because it is only use for testing for now
            if (_modelsByUniqueId == null)
            {
                // Built on first use only, so descriptions loaded after this point are missed
                // until Clear resets it.
                _modelsByUniqueId = CreateModelsByUniqueId();
            }

            return _modelsByUniqueId.TryGetValue(vehicleModelUniqueId, out vehicleModel);
        }

        public override void Clear()
        {
            // Dropping the index makes the next lookup rebuild it from the current descriptions.
            _modelsByUniqueId = null;
            base.Clear();
        }

        private Dictionary<UniqueId, VehicleModel> CreateModelsByUniqueId()
        {
            // Capacity is the description count, a low guess when vehicles have several models;
            // the dictionary grows past it.
            Dictionary<UniqueId, VehicleModel> modelsByUniqueId = new Dictionary<UniqueId, VehicleModel>(DescriptionCount);

            foreach(var vehicleDescription in Descriptions)
            {
                foreach(var modelDescription in vehicleDescription.Models)
                {
                    // Add throws on a model id that appears twice, even across different vehicles,
                    // so model ids must be unique catalog-wide.
                    modelsByUniqueId.Add(modelDescription.UniqueId, modelDescription);
                }
            }

            return modelsByUniqueId;
        }
    }
}
