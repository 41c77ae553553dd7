/*
 * Physics settings for a traffic vehicle, stored as a link to a TrafficDynamicsDescription and
 * resolved through the traffic dynamics catalog on demand.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    [Serializable]
    public sealed class TrafficVehiclePhysics : IVehiclePhysics
    {
        //--------------------------------------------------------------------------------------------------------------
#region Attributes
        //--------------------------------------------------------------------------------------------------------------

        [DtdSerializeField]
        [UniqueIdLinker(typeof(TrafficDynamicsDescription))]
        UniqueId _trafficDynamicsDescriptionId = UniqueId.Invalid;

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------------------------------------
#region IVehiclePhysics
        //--------------------------------------------------------------------------------------------------------------

        public override UniqueId GetDescriptionUniqueId() => _trafficDynamicsDescriptionId;
        /// <summary>
        /// Looks the catalog up on every call, so the result follows whatever catalog
        /// DatabaseManager holds at that time. When the catalog is present, GetDescription's result
        /// is returned as is, without logging; the error is logged only when the catalog itself is
        /// missing.
        /// </summary>
        public override IDescription GetPhysicsDescription()
        {
            TrafficDynamicsCatalog trafficDynamicsCatalog = DatabaseManager.Instance.GetCatalog<TrafficDynamicsCatalog>();

            if (trafficDynamicsCatalog != null)
                return trafficDynamicsCatalog.Data.GetDescription(_trafficDynamicsDescriptionId);
                
            // Callers must handle the null returned here.
            IDrasarioLogger.LogError<GCU3Tags.Catalog>("Traffic Dynamics description not found");
            
            return null;

        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    }
}
