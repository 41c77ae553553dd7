/*
 * Implements the creator by forwarding to a VehicleActorFactory, which it initializes with 16 on
 * construction. The generic create first prepares a request, registering it with the factory as
 * preload-only or buildable, then starts creation by the request's id. OnActorCreated, the
 * optional default callback, unsubscribes itself, checks the operation type and updates the
 * actor's dynamics. Delete nulls the factory, so any later call throws NullReferenceException.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.Game
{
    public class VehicleActorCreator : IVehicleActorCreator
    {
        private VehicleActorFactory _vehicleActorFactory;

        public VehicleActorCreator(VehicleActorFactory factory)
        {
            _vehicleActorFactory = factory;
            
            // create the actor pool
            _vehicleActorFactory.Initialize(16);
        }

        public override void Delete()
        {
            _vehicleActorFactory = null;
        }

        public override IAsyncOperation CreateActorAsyncOperation(int buildRequestId, bool useDefaultCreationCallback = false)
        {
            IAsyncOperation creationAsyncOperation = _vehicleActorFactory.CreateActorAsyncOperation(buildRequestId);
            if (useDefaultCreationCallback)
            {
                // OnActorCreated is attached only when the caller asks for it; otherwise
                // completion is left to the caller.
                creationAsyncOperation.Done += OnActorCreated;
            }
            return creationAsyncOperation;
        }

        public override IAsyncOperation CreateActorAsyncOperation<T>(IVehicleActorBuildParameters buildParameters, bool useForPreloadingOnly, bool useDefaultCreationCallback = false)
        {   
            T buildRequest = PrepareBuildRequest<T>(buildParameters, useForPreloadingOnly);

            // The creation operation is started even for preload-only requests, but the default
            // callback is never attached in that case.
            IAsyncOperation asyncOp = CreateActorAsyncOperation(buildRequest.Id);
            if (!useForPreloadingOnly && useDefaultCreationCallback)
            {
                asyncOp.Done += OnActorCreated;
            }
            return asyncOp;
        }

        public override T PrepareBuildRequest<T>(IVehicleActorBuildParameters buildParameters, bool useForPreloadingOnly)
        {
            T buildRequest = CreateBuildRequest<T>(buildParameters);

            // The boolean results of both TryAdd calls are ignored, so the request is returned
            // whether or not the factory accepted it.
            if (useForPreloadingOnly)
            {
                _vehicleActorFactory.TryAddPreloadingBuildRequest(buildRequest);
            }
            else
            {
                _vehicleActorFactory.TryAddBuildRequest(buildRequest);
            }

            return buildRequest;
        }

        public override IVehicleActorBuildRequest GetBuildRequest(int buildRequestId)
        {
            return _vehicleActorFactory.GetBuildRequest(buildRequestId);
        }

        public override T CreateBuildRequest<T>(IVehicleActorBuildParameters buildParameters)
        {
            // The factory receives null for its second argument.
            return _vehicleActorFactory.CreateBuildRequest<T>(buildParameters, null);
        }

        public override void PreloadRequestedActorResources(int buildRequestId)
        {
            _vehicleActorFactory.PreloadRequestedForBuildActorResources(buildRequestId);
        }

        public override void PreloadNotBuildableActorResources(int buildRequestId)
        {
            _vehicleActorFactory.PreloadNotBuildableActorResources(buildRequestId);
        }

        public override void OnActorCreated(IAsyncOperation creationOperation)
        {
            // Unsubscribing first means each operation runs this handler at most once, even when
            // the type check below returns early.
            creationOperation.Done -= OnActorCreated;

            // The pattern match both checks the type and binds creationOp for the lines that
            // follow.
            if (!(creationOperation is VehicleActorCreationAsyncOperation creationOp))
            {
                Logger.LogError(GetType().Name, "The async operation is not of the right type");
                return;
            }

            Actor.VehicleActor.VehicleActor actor = creationOp.VehicleActor;

            // TryPauseSimulation is called with false only when the actor has a dynamics module
            // and that module has dynamics.
            if (actor.DynamicsModule != null && actor.DynamicsModule.HasDynamics)
            {
                actor.DynamicsModule.Dynamics.TryPauseSimulation( false);
            }
        }
    }      
}
