/*
 * Stores an older form of vehicle physics as catalog entries. Each description keeps a name, a
 * linked VehiclePhysicsDescription id, and a list of dynamics data per driving mode. Convert
 * rebuilds that list from a current VehiclePhysicsDescription by converting each entry one by one.
 * Unlike the context catalogs, the data class names its catalog type by overriding GetCatalogType
 * instead of through a second generic argument.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Vehicle.Legacy;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class LegacyVehiclePhysicsCatalog : IBuildableCatalog<LegacyVehiclePhysicsCatalog, LegacyVehiclePhysicsCatalogData, LegacyVehiclePhysicsDescription>
    {
    }

    public class LegacyVehiclePhysicsCatalogData : IDatabaseData<LegacyVehiclePhysicsDescription>
    {
        /// <summary>
        /// The catalog type is named here as an override because this IDatabaseData variant takes
        /// only the description type as a generic argument.
        /// </summary>
        public override Type GetCatalogType()
        {
            return typeof(LegacyVehiclePhysicsCatalog);
        }
    }

    public class LegacyVehiclePhysicsDescription : IDescription, IPhysicsDescription
    {
        /// <summary>
        /// These values are matched by integer cast against VehiclePhysicsDescription's mode enum
        /// in Convert, so their order has to line up with that enum.
        /// </summary>
        public enum DynamicsMode
        {
            Normal,
            OffRoad,
            Count
        }

        [Serializable]
        public class LegacyDynamicsDataDynamicsMode
        {
            [DtdSerializeField] DynamicsMode _dynamicsMode;
            [DtdSerializeField] LegacyDynamicsData _dynamicsData;
            public LegacyDynamicsData DynamicsData { get { return _dynamicsData; } }
            public DynamicsMode DynamicsMode {get {return _dynamicsMode;}}
            
            /// <summary>
            /// Starting with a non-null _dynamicsData lets Convert write into it directly without a
            /// null check.
            /// </summary>
            public LegacyDynamicsDataDynamicsMode()
            {
                _dynamicsMode = DynamicsMode.Normal;
                _dynamicsData = new LegacyDynamicsData();
            }
            /// <summary>
            /// The mode is mapped by numeric value, not by name, and the data is converted in place
            /// into the existing LegacyDynamicsData instance.
            /// </summary>
            public void Convert(VehiclePhysicsDescription.DynamicsDataDynamicsMode dynamicsDataDynamicsMode)
            {
                _dynamicsMode = (DynamicsMode)dynamicsDataDynamicsMode.DynamicsMode;
                _dynamicsData.Convert(dynamicsDataDynamicsMode.DynamicsData);
            }
        }

        [DtdSerializeField]
        private string _name = "To be rename";
        public string Name => _name;
        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehiclePhysicsDescription))]
        UniqueId _physicsDescriptionId;
        public UniqueId PhysicsDescriptionId { get=>_physicsDescriptionId; set=>_physicsDescriptionId=value; }
        [DtdSerializeField]
        List<LegacyDynamicsDataDynamicsMode> _dynamicsDatas = new List<LegacyDynamicsDataDynamicsMode>();
        public List<LegacyDynamicsDataDynamicsMode> DynamicsDatas {get=>_dynamicsDatas;set=>_dynamicsDatas=value;}
        /// <summary>
        /// Copies the name and replaces every dynamics entry with a fresh converted one, keeping
        /// the source order. The linked id is left unchanged. An empty source list leaves an empty
        /// list.
        /// </summary>
        public void Convert(VehiclePhysicsDescription vehiclePhysicsDescription)
        {
            _name = vehiclePhysicsDescription.Name;
            int length = vehiclePhysicsDescription.DynamicsDatas.Count;
            _dynamicsDatas.Clear();
            for (int i = 0; i < length; i++)
            {
                LegacyDynamicsDataDynamicsMode legacyDynamicsDataDynamicsMode = new LegacyDynamicsDataDynamicsMode();
                legacyDynamicsDataDynamicsMode.Convert(vehiclePhysicsDescription.DynamicsDatas[i]);
                _dynamicsDatas.Add(legacyDynamicsDataDynamicsMode);
            }
        }
        /// <summary>
        /// No work is done after load or before removal for these entries.
        /// </summary>
        public override void OnPostDeserialize(ICatalog catalog)
        {            
        }

        public override void OnPreRemove()
        {            
        }
    }
}
