/*
 * A game-mode module that exposes traffic actor creation by passing each call to a
 * TrafficActorCreator built on the main vehicle factory from TrafficActorFactoryManager. Callers
 * either prepare a build request and later create it by id, or pass build parameters to register a
 * request for building and create it in one call. Deleting the module also deletes its creator.
 */
using System;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Actor;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using Object = System.Object;

namespace Drasario.GCU3
{
    public class TrafficActorCreationModule : IGameModeModule
    {
        private TrafficActorCreator _creator;

        public TrafficActorCreationModule(IGameMode gameMode) : base(gameMode)
        {
            _creator = CreateVehicleActorCreator();
        }

        public override void Delete()
        {
            base.Delete();

            if (_creator != null)
            {
                _creator.Delete();
                _creator = null;
            }
        }

        public IAsyncOperation CreateActorAsyncOperation(int buildRequestId, bool useDefaultCreationCallback = false)
        {
            return _creator.CreateActorAsyncOperation(buildRequestId, useDefaultCreationCallback);
        }

        public IAsyncOperation CreateActorAsyncOperation<T>(TrafficActorBuildParameters buildParameters, bool useDefaultCreationCallback = false) where T : TrafficActorBuilderRequest, new()
        {
            // The request is registered for building rather than preloading, and creation then
            // proceeds through its id.
            TrafficActorBuilderRequest buildRequest = PrepareBuildRequest<TrafficActorBuilderRequest>(buildParameters, false);
            return CreateActorAsyncOperation(buildRequest.Id, useDefaultCreationCallback);
        }

        public TrafficActorBuilderRequest PrepareBuildRequest<T>(TrafficActorBuildParameters buildParameters, bool useForPreloadingOnly) where T : TrafficActorBuilderRequest, new()
        {
            return _creator.PrepareBuildRequest(buildParameters, useForPreloadingOnly);
        }

        public TrafficActorBuilderRequest GetBuildRequest(int buildRequestId)
        {
            return _creator.GetBuildRequest(buildRequestId);
        }

        /// <summary>
        /// Each call makes a new creator, and the creator's constructor calls Initialize on the
        /// factory it is given.
        /// </summary>
        public TrafficActorCreator CreateVehicleActorCreator()
        {
            return new TrafficActorCreator(TrafficActorFactoryManager.Instance.GetMainVehicleFactory());
        }
    }
}
