using Drasario.Common.Quality;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Save;
using System;

namespace Drasario.Racing.Actor
{
    /// <summary>
    /// Used in UGUI for Builder UI elements to access the vehicle bning edited.
    /// </summary>
    public interface IBuilderAccessor
    {
        /// <summary>
        /// Unity name of the actual vehicule being edited.
        /// </summary>
        string GameObjectName { get; }

        /// <summary>
        /// The current step of creation of the vehicle.
        /// </summary>
        int CurrentCreationStep { get; }

        /// <summary>
        /// Returns the renderer module of the vehicule being edited.
        /// </summary>
        /// <returns></returns>
        IVehicleActorRenderingModule GetActorRenderingModule();

        /// <summary>
        /// Returns the vehicule parts module of the vehicule being edited.
        /// </summary>
        /// <returns></returns>
        VehicleActorPartsModule GetVehicleActorPartsModule();

        /// <summary>
        /// Returns the user quality tags of the user.
        /// </summary>
        /// <returns></returns>
        UserQualityTags GetBuilderUserQualityTags();

        /// <summary>
        /// Returns the vehicule save data of the vehicle being edited.
        /// </summary>
        /// <returns></returns>
        VehicleSaveData GetBuilderVehicleSaveData();

        /// <summary>
        /// Event called when creation of the vehicle in the builder is completed.
        /// </summary>
        event Action<IBuilderAccessor> CreationCompletedEvent;

        /// <summary>
        /// Event call when the current creation step of the vehicle in the builder is changing.
        /// </summary>
        event Action<IBuilderAccessor, int> CreationStepChangedEvent;
    }
}
