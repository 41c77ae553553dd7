/*
 * Settings asset for the snapshot camera extension, holding the default FMOD snapshot event and
 * the unique ids of vehicle parts that force it. It produces no racing camera component and
 * returns null; the extension reads the settings directly.
 */
using Drasario.Common;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Camera;
using Drasario.Racing.Catalogs;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.CinemachineCamera
{
    [UseVisualElements]
    public sealed class GCU3SnapshotComponentSettings : IRacingCameraComponentSettings
    {
        #region Fields
        [SerializeField] private EventReference _snapshotEventRef;
        /// <summary>
        /// Ids compared with each vehicle part and its subparts; a match keeps the default
        /// snapshot.
        /// </summary>
        [SerializeField, UniqueIdLinker(typeof(VehiclePart))] private List<UniqueId> _forceDefaultSnapshotParts;
        #endregion

        #region Properties
        public EventReference DefaultSnapshotEventRef => _snapshotEventRef;

        public List<UniqueId> ForceDefaultSnapshotParts => _forceDefaultSnapshotParts;
        #endregion

        #region IRacingCameraComponentSettings Implementation
        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)
        {
            return null;
        }
        #endregion
    }
}
