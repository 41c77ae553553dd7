/*
 * A game-mode module that owns a vehicle actor creator and forwards build-request and
 * actor-creation calls to it. The creator comes from the abstract factory method called in the
 * constructor and is deleted with the module. The generic CreateActorAsyncOperation first prepares
 * a build request that is not for preloading, then starts creation using that request's id.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.Game
{
    public abstract class IVehicleActorCreationModule : IGameModeModule
    {
        IVehicleActorCreator _creator;

        public abstract IVehicleActorCreator CreateVehicleActorCreator();

        public IVehicleActorCreationModule(IGameMode gameMode) : base(gameMode)
        {
            // This virtual call runs before any subclass constructor body, so an override of
            // CreateVehicleActorCreator cannot rely on fields the subclass sets in its own
            // constructor.
            _creator = CreateVehicleActorCreator();
        }

        public override void Delete()
        {
            base.Delete();

            if (_creator != null)
            {
                _creator.Delete();
                // Nulling the field turns a second Delete into a no-op for the creator.
                _creator = null;
            }
        }

        public IAsyncOperation CreateActorAsyncOperation(int buildRequestId, bool useDefaultCreationCallback = false)
        {
            return _creator.CreateActorAsyncOperation(buildRequestId, useDefaultCreationCallback);
        }

        public IAsyncOperation CreateActorAsyncOperation<T>(IVehicleActorBuildParameters buildParameters, bool useDefaultCreationCallback = false)
            where T : IVehicleActorBuildRequest, new()
        {
            T buildRequest = PrepareBuildRequest<T>(buildParameters, false);
            return CreateActorAsyncOperation(buildRequest.Id, useDefaultCreationCallback);
        }

        public T PrepareBuildRequest<T>(IVehicleActorBuildParameters buildParameters, bool useForPreloadingOnly)
            where T : IVehicleActorBuildRequest, new()
        {
            return _creator.PrepareBuildRequest<T>(buildParameters, useForPreloadingOnly);
        }

        public IVehicleActorBuildRequest GetBuildRequest(int buildRequestId)
        {
            return _creator.GetBuildRequest(buildRequestId);
        }
    }
}
