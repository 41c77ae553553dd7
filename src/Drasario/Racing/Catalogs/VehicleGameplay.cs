/*
 * Gameplay-facing identity of a vehicle: its name, year and engine location, plus the constructor
 * and nationality it links to by UniqueId. The ids are serialized; the linked objects are resolved
 * afterwards by OnPostDeserialize, which VehicleDescription calls during its own post-deserialize
 * pass, so Constructor and Nationality stay null until then.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Serialization;
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Define all vehicle gameplay information like name, year, constructor, nationality and engine location.
    /// </summary>
    public sealed class VehicleGameplay
    {
        [DtdSerializeField]
        private string _name = string.Empty;

        [DtdSerializeField]
        private string _year = string.Empty;

        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehicleConstructor))]
        private UniqueId _constructorId = UniqueId.Invalid;

        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehicleNationality))]
        private UniqueId _nationalityId = UniqueId.Invalid;

        [DtdSerializeField]
        private EngineLocation _engineLocation;

        /// <summary>
        /// Runtime links resolved from the ids; they are not serialized.
        /// </summary>
        private VehicleConstructor _vehicleConstructor;

        private VehicleNationality _vehicleNationality;

        public string Name => _name;
        public string Year => _year;
        public VehicleConstructor Constructor => _vehicleConstructor;
        public VehicleNationality Nationality => _vehicleNationality;
        public EngineLocation EngineLocation => _engineLocation;

        /// <summary>
        /// Looks both ids up in the catalog's configuration. An id left at UniqueId.Invalid
        /// resolves to null silently, while a set id with no match logs an error naming the vehicle
        /// and also leaves null. If the catalog data has no VehicleCatalogConfigurationDescription,
        /// one error is logged and the previous links are kept.
        /// </summary>
        public void OnPostDeserialize(IVehicleCatalog vehicleCatalog, VehicleDescription vehicleDescription)
        {
            if (vehicleCatalog.GetData().GetConfiguration() is VehicleCatalogConfigurationDescription vehicleConfiguration)
            {
                _vehicleConstructor = vehicleConfiguration.FindConstructor(_constructorId);

                if (_vehicleConstructor == null && _constructorId != UniqueId.Invalid)
                {
                    IDrasarioLogger.LogError<RacingTags.Vehicle>(string.Format("{0} : Couldn't find {1} ({2}) in {3}", vehicleDescription, typeof(VehicleConstructor).Name, _constructorId, typeof(VehicleCatalogConfigurationDescription).Name));
                }
                _vehicleNationality = vehicleConfiguration.FindNationality(_nationalityId);

                if (_vehicleNationality == null && _nationalityId != UniqueId.Invalid)
                {
                    IDrasarioLogger.LogError<RacingTags.Vehicle>(string.Format("{0} : Couldn't find {1} ({2}) in {3}", vehicleDescription, typeof(VehicleNationality).Name, _nationalityId, typeof(VehicleCatalogConfigurationDescription).Name));
                }
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags.Vehicle>("Couldn't find a configuration file for Catalog (" + vehicleCatalog.GetType().Name + ")");
            }
        }
    }
}
