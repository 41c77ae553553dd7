/*
 * Configuration description whose context list applies to every vehicle;
 * BuildContextsDataDescription adds these contexts before each dynamics mode's own list.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePhysicsConfigurationDescription : IDescription
    {
        [DtdSerializeField, UniqueIdLinker(typeof(IContextDescription))]
        List<VehiclePhysicsDescription.ContextDataConfiguration> _contextDataConfigurationsForAllVehicles = new();
        public List<VehiclePhysicsDescription.ContextDataConfiguration> ContextDataConfigurationsForAllVehicles => _contextDataConfigurationsForAllVehicles;
    }
}
