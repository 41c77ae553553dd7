/*
 * Photo mode preset that adds a vehicle id, vehicle position, Euler rotation, and part and paint
 * save lists to the base camera-and-environment preset. The parameterless and camera-only
 * constructors leave the id invalid and create empty lists. The full constructor keeps the given
 * lists by reference. Serialize handles the base fields first and then passes each vehicle field
 * by ref under a fixed key.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Racing.Vehicle;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.PhotoMode
{
    [System.Serializable]
    public class PhotoModeVehiclePresetData : Drasario.Game.PhotoMode.PhotoModePresetData
    {
        /// <summary>
        /// Invalid until a vehicle is stored; presets saved with no vehicle keep this value.
        /// </summary>
        private UniqueId _vehicleId = UniqueId.Invalid;
        private Vector3 _vehiclePosition = Vector3.zero;
        /// <summary>
        /// Euler angles in degrees, as taken from a local rotation by the save module.
        /// </summary>
        private Vector3 _vehicleRotation = Vector3.zero;
        private List<VehiclePartSaveData> _parts;
        private List<VehiclePaintSaveData> _paints;

        // default ctor
        public PhotoModeVehiclePresetData() : base()
        {
            _vehicleId = UniqueId.Invalid;
            _vehiclePosition = Vector3.zero;
            _vehicleRotation = Vector3.zero;
            _parts = new List<VehiclePartSaveData>();
            _paints = new List<VehiclePaintSaveData>();
        }

        public PhotoModeVehiclePresetData(Vector3 camPosition, Vector3 camRotation, string environment) : base(camPosition, camRotation, environment)
        {
            _vehicleId = UniqueId.Invalid;
            _vehiclePosition = Vector3.zero;
            _vehicleRotation = Vector3.zero;
            _parts = new List<VehiclePartSaveData>();
            _paints = new List<VehiclePaintSaveData>();
        }

        /// <summary>
        /// The lists are stored, not copied, so later edits to the caller's lists show up in this
        /// preset.
        /// </summary>
        public PhotoModeVehiclePresetData(Vector3 camPosition, Vector3 camRotation, string environment, UniqueId vehicleId, Vector3 vehiclePosition, Vector3 vehicleRotation, List<VehiclePartSaveData> parts, List<VehiclePaintSaveData> paints) : base(camPosition, camRotation, environment)
        {
            _vehicleId = vehicleId;
            _vehiclePosition = vehiclePosition;
            _vehicleRotation = vehicleRotation;
            _parts = parts;
            _paints = paints;
        }

        public UniqueId VehicleID
        {
            get { return _vehicleId; }
            set { _vehicleId = value; }
        }

        public Vector3 VehiclePosition
        {
            get { return _vehiclePosition; }
            set { _vehiclePosition = value; }
        }

        public Vector3 VehicleRotation
        {
            get { return _vehicleRotation; }
            set { _vehicleRotation = value; }
        }

        public List<VehiclePartSaveData> Parts
        {
            get { return _parts; }
            set { _parts = value; }
        }

        public List<VehiclePaintSaveData> Paints
        {
            get { return _paints; }
            set { _paints = value; }
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The base always receives version 0, whatever parentDataVersion is passed in.
            base.Serialize(serializer, 0);

            // Save and load must use the same key strings, here and for each field below.
            serializer.SerializeObject(ref _vehicleId, "vehicle");

            serializer.Serialize(ref _vehiclePosition, "vehiclePos");
            serializer.Serialize(ref _vehicleRotation, "vehicleRot");

            serializer.SerializeObjects(ref _parts, "parts");
            serializer.SerializeObjects(ref _paints, "paints");
        }
    }
}
