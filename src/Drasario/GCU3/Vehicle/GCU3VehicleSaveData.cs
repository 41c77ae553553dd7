/*
 * Extends the shared VehicleSaveData with three values: PI, an engine distance and a preset kit
 * name, each with a plain getter and setter. Every constructor passes straight to the base class.
 * Only PI and the engine distance take part in copying, serializing and reset.
 */
using System.Collections.Generic;
using System.Linq;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Class containing vehicle save data that is specific to GCU3.
    /// We decided to create a new data class and only keep the base data to avoid pulling a lot of code
    /// from other projects.
    /// </summary>
    public sealed class GCU3VehicleSaveData : VehicleSaveData
    {
        #region PUBLIC PROPERTIES

        public float PI
        {
            get => _pi;
            set => _pi = value;
        }

        public float EngineDistance
        {
            get => _engineDistance;
            set => _engineDistance = value;
        }

        public string VehiclePresetKitName 
        { 
            get => _vehiclePresetKitName;
            set => _vehiclePresetKitName = value; 
        }

        #endregion

        #region PRIVATE FIELDS

        /// <summary>
        /// _pi starts at -1 on construction, while Reset sets it to 0.
        /// </summary>
        private float _pi = -1f;
        private float _engineDistance;

        private string _vehiclePresetKitName = string.Empty;

        #endregion

        #region CONSTRUCTORS

        public GCU3VehicleSaveData() : base() { }
        public GCU3VehicleSaveData(UniqueId vehicleModelUniqueID, UniqueId vehicleUniqueId = default) : base(vehicleModelUniqueID, vehicleUniqueId) { }
        public GCU3VehicleSaveData(UniqueId vehicleModelUniqueId, List<VehiclePartSaveData> parts, List<VehiclePaintSaveData> paints, UniqueId decalUniqueId) : base(vehicleModelUniqueId, parts, paints, decalUniqueId) { }
        /// <summary>
        /// Copies the base data through the base constructor, then copies the two floats.
        /// </summary>
        public GCU3VehicleSaveData(GCU3VehicleSaveData other) : base(other)
        {
            _pi = other._pi;
            _engineDistance = other._engineDistance;
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Base data is written or read first; _pi and _engineDistance follow only when the static
        /// serializer version is 2, so under any other version they keep their in-memory values.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            if (IDrasarioSerializable.SerializerVersion == 2)
            {
                serializer.Serialize(ref _pi, nameof(_pi));
                serializer.Serialize(ref _engineDistance, nameof(_engineDistance));
            }
        }

        public override void Reset()
        {
            base.Reset();
            _pi = 0f;
            _engineDistance = 0f;
        }

        #endregion
    }
}
