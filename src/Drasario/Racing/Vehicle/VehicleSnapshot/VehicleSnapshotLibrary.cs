/*
 * Holds serializable camera placement settings for vehicle snapshots: a default position and
 * rotation offset, a car Y rotation, and per-vehicle overrides matched by UniqueId that each carry
 * an extra position offset.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.Racing.Vehicle.VehicleSnapshot
{
    [Serializable]
    public class SnapshotCameraSettings
    {
        [SerializeField]
        private Vector3 _offsetPosition = new Vector3(0.0f, 1.31f, -8.80f);

        [SerializeField]
        private Vector3 _offsetRotation = new Vector3(4.22f, 0.00f, 0.00f);

        [SerializeField]
        private float _carYRotation = 145f;

        [SerializeField]
        private List<SnapshotCameraSettingsVehicleOverride> _vehicleOverrides = new List<SnapshotCameraSettingsVehicleOverride>();

        public Vector3 OffsetPosition => _offsetPosition;
        public Vector3 OffsetRotation => _offsetRotation;
        public float CarYRotation => _carYRotation;

        public bool TryGetVehicleOverride(VehicleDescription vehicle, out SnapshotCameraSettingsVehicleOverride vehicleOverride)
        {
            // List.Find returns the first override whose id equals the vehicle's UniqueId, or null
            // when none does. With duplicate ids, the earliest entry wins.
            vehicleOverride = _vehicleOverrides.Find((item) => item.VehicleDescription == vehicle.UniqueId);
            return vehicleOverride != null;
        }
    }

    [Serializable]
    public class SnapshotCameraSettingsVehicleOverride
    {
        [SerializeField, UniqueIdLinker(typeof(VehicleDescription))]
        private UniqueId _vehicleDescription = UniqueId.Invalid;

        [SerializeField]
        private Vector3 _overridePositionOffset = Vector3.zero;

        public UniqueId VehicleDescription => _vehicleDescription;
        public Vector3 OverridePositionOffset => _overridePositionOffset;
    }
}
