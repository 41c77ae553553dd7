/*
 * Collects behind one interface what rendering code reads from a vehicle actor: its model and save
 * data, its rendering, quality, customization, parts and resources modules, merge domain and
 * external merger, and its transforms, hierarchy object and LOD groups. Callers go through these
 * getters instead of holding the modules themselves.
 */
using Drasario.Common.Quality;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Actor
{
    public interface IRenderingAccessor
    {
        /// <summary>
        /// Lower-case so that a Unity component implementing this interface satisfies it with its
        /// inherited UnityEngine.Object.name property.
        /// </summary>
        string name { get; }

        VehicleModel GetVehicleModel();
        IVehicleActorRenderingModule GetActorRenderingModule();
        ActorMergeDomain GetActorMergeDomain();
        IVehicleActorExternalMerger GetVehicleActorExternalMerger();
        VehicleActorCustomizationModule GetVehicleActorCustomizationModule();
        VehicleActorPartAggregator GetVehicleActorPartAggregator();
        Transform GetTransform();
        Transform GetBundleRoot();
        IVehicleActorQualityModule GetVehicleActorQualityModule();
        VehicleActorPartsModule GetVehicleActorPartsModule();
        VehicleActorResourcesModule GetVehicleActorResourcesModule();
        Transform GetBuilderHierarchyTransform();
        bool GetIsHierarchyCreated();
        LODGroup GetLODGroup();
        LODGroup[] GetLODGroupsInChildren(bool includeInactive);
        GameObject GetHierarchyObject();
        UserQualityTags GetUserQualityTags();
        VehicleSaveData GetVehicleSaveData();
    }
}
