/*
 * Registers traffic actor build requests with a factory and starts their creation by request id.
 * PrepareBuildRequest adds a request to the factory either as a preloading request or as a build
 * request, depending on useForPreloadingOnly; CreateActorAsyncOperation then asks the factory for
 * the creation operation. When the default callback is requested, OnActorCreated is subscribed to
 * the operation's Done event so that the new actor's dynamics get TryPauseSimulation(false) once
 * creation finishes.
 */
using Drasario.Common;
using Drasario.GCU3.Actor;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3
{
    public class TrafficActorCreator : IDeletable
    {
        private TrafficActorFactory _trafficActorFactory;

        public TrafficActorCreator(TrafficActorFactory factory)
        {
            _trafficActorFactory = factory;
            _trafficActorFactory.Initialize(16);
        }

        public void Delete()
        {
            // Only drops the reference; the factory is not deleted here.
            _trafficActorFactory = null;
        }

        public IAsyncOperation CreateActorAsyncOperation(int buildRequestId, bool useDefaultCreationCallback = false)
        {
            // The factory may return null, for example on the reuse path, and then no handler
            // is subscribed.
            IAsyncOperation asyncOperation = _trafficActorFactory.CreateActorAsyncOperation(buildRequestId);

            if (useDefaultCreationCallback && asyncOperation != null)
            {
                asyncOperation.Done += OnActorCreated;
            }

            return asyncOperation;
        }

        public IAsyncOperation CreateActorAsyncOperation(TrafficActorBuildParameters buildParameters,
            bool useForPreloadingOnly, bool useDefaultCreationCallback = false)
        {
            // Creation goes through the id overload without the callback flag, so the callback is
            // subscribed here at most once, and never for preload-only requests.
            TrafficActorBuilderRequest buildRequest = PrepareBuildRequest(buildParameters, useForPreloadingOnly);
            IAsyncOperation asyncOperation = CreateActorAsyncOperation(buildRequest.Id);

            if (!useForPreloadingOnly && useDefaultCreationCallback && asyncOperation != null)
            {
                asyncOperation.Done += OnActorCreated;
            }

            return asyncOperation;
        }

        public TrafficActorBuilderRequest PrepareBuildRequest(TrafficActorBuildParameters buildParameters, 
            bool useForPreloadingOnly)
        {
            // The request is returned in both branches, whatever the factory's TryAdd call
            // reports.
            TrafficActorBuilderRequest buildRequest = CreateBuildRequest(buildParameters);
            if (useForPreloadingOnly)
            {
                _trafficActorFactory.TryAddPreloadingBuildRequest(buildRequest);
            }
            else
            {
                _trafficActorFactory.TryAddBuildRequest(buildRequest);
            }
            return buildRequest;
        }

        public TrafficActorBuilderRequest GetBuildRequest(int buildRequestId)
        {
            return _trafficActorFactory.GetBuildRequest(buildRequestId);
        }

        public TrafficActorBuilderRequest CreateBuildRequest(TrafficActorBuildParameters buildParameters)
        {
            return _trafficActorFactory.CreateBuildRequest<TrafficActorBuilderRequest>(buildParameters);
        }

        public void PreloadRequestedActorResources(int buildRequestId)
        {
            _trafficActorFactory.PreloadRequestedForBuildActorResources(buildRequestId);
        }

        public void PreloadNotBuildableActorResources(int buildRequestId)
        {
            _trafficActorFactory.PreloadNotBuildableActorResources(buildRequestId);
        }

        public void OnActorCreated(IAsyncOperation creationOperation)
        {
            // Unsubscribes itself first, so it runs once per operation.
            creationOperation.Done -= OnActorCreated;
            TrafficActorCreationAsyncOperation trafficActorCreationAsyncOperation = creationOperation as TrafficActorCreationAsyncOperation;
            // Only TrafficActorCreationAsyncOperation carries the actor; any other operation type
            // is logged and ignored.
            if (trafficActorCreationAsyncOperation == null)
            {
                Logger.LogError(GetType().Name, "The async operation is not of the right type");
                return;
            }
            
            TrafficActor trafficActor = trafficActorCreationAsyncOperation.TrafficActor;
            // The simulation call is made only when the actor has a dynamics module that reports
            // dynamics, so actors built without them are skipped.
            if (trafficActor.TrafficDynamicsModule != null && trafficActor.TrafficDynamicsModule.HasDynamics)
            {
                trafficActor.TrafficDynamicsModule.TrafficDynamics.TryPauseSimulation(false);
            }


        }
    }
}
