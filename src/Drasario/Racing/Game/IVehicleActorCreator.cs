/*
 * Defines how vehicle actors are built through numbered build requests. A request is created from
 * parameters, then registered either for building or only for preloading. Later, its id starts an
 * async creation operation. Resources can be preloaded per request, and OnActorCreated serves as
 * the optional default completion handler.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.Game
{
    public abstract class IVehicleActorCreator : IDeletable
    {
        public abstract void Delete();

        public abstract IAsyncOperation CreateActorAsyncOperation(int buildRequestId, bool useDefaultCreationCallback = false);

        /// <summary>
        /// This generic overload prepares a request and starts its creation in one call.
        /// </summary>
        public abstract IAsyncOperation CreateActorAsyncOperation<T>(IVehicleActorBuildParameters buildParameters, bool useForPreloadingOnly, bool useDefaultCreationCallback = false)
            where T : IVehicleActorBuildRequest, new();

        public abstract IVehicleActorBuildRequest GetBuildRequest(int buildRequestId);

        public abstract T PrepareBuildRequest<T>(IVehicleActorBuildParameters buildParameters, bool useForPreloadingOnly)
            where T : IVehicleActorBuildRequest, new();

        public abstract T CreateBuildRequest<T>(IVehicleActorBuildParameters buildParameters)
            where T : IVehicleActorBuildRequest, new();

        public abstract void PreloadRequestedActorResources(int buildRequestId);
        public abstract void PreloadNotBuildableActorResources(int buildRequestId);
        public abstract void OnActorCreated(IAsyncOperation creationOperation);
    }      
}
