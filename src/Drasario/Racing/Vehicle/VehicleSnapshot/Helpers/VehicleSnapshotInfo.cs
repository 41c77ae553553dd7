/*
 * Describes one snapshot to take: the actor and save data, the target filename and size, whether
 * to save it, and the build parameters.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.Helpers
{

    public struct VehicleSnapshotInfo:IDeletable
    {
        public VehicleActor      VehicleActor;
        public VehicleSaveData   VehicleSaveData;
        public string            Filename;
        public Vector2           Size;
        public bool              SaveSnapshot;
        public VehicleActorBuildParameters BuildParameters;
        
        /// <summary>
        /// Clears the reference fields other than Filename; Size and SaveSnapshot keep their
        /// values.
        /// </summary>
        public void Delete()
        {
            VehicleActor = null;
            VehicleSaveData = null;
            BuildParameters = null;
        }
    }
}
