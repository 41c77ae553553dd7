/*
 * Merges a vehicle actor asynchronously, is told when its rendering module is created, and tracks
 * Unity objects added or removed as merge preventers.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public interface IVehicleActorExternalMerger
    {
        void OnRenderingModuleCreated();
        Task MergeActorAsync(IVehicleActor vehicleActor);
        void AddMergePreventer(UnityEngine.Object preventer);
        void RemoveMergePreventer(UnityEngine.Object preventer);
    }
}
