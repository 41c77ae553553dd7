/*
 * Registers one VehicleActorFactory and pairs it with a VehicleActorCreator. That pairing is built
 * lazily by PreloadVehicleActorResources or by a subclass override. Preload, create and clone
 * calls go through that creator, or through the current RaceMode's vehicle creation submodule in
 * the InRaceMode variants. Until the pairing exists, each TryCreate and TryClone method returns
 * false. Cloning reads the build parameters from an existing actor's builder and targets that
 * builder's parent factory. Deactivation searches every registered factory for an active actor
 * with the given id.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game.Actor;
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Actor.VehicleActor
{
	public class VehicleActorFactoryManager : IActorFactoriesManager
	{
		private Dictionary<VehicleActorFactory, IVehicleActorCreator> _vehicleActorCreatorsByFactory;

		/// <summary>
		/// Initialize runs before registration so the factory's lists exist by the time other code
		/// reaches it.
		/// </summary>
		public override void CreateFactories()
		{
			var vehicleActorFactory = new VehicleActorFactory();
			vehicleActorFactory.Initialize();

			AddFactory(vehicleActorFactory);
		}

		/// <summary>
		/// Returns null when no VehicleActorFactory has been registered.
		/// </summary>
		public VehicleActorFactory GetMainVehicleFactory()
		{
			if (TryGetActorFactory(out VehicleActorFactory mainVehicleActorFactory))
			{
				return mainVehicleActorFactory;
			}

			return null;
		}

		/// <summary>
		/// Returns the build request.
		/// </summary>
		public T PreloadVehicleActorResources<T>(IVehicleActorBuildParameters buildParameters, bool useForPreloadingOnly) where T : IVehicleActorBuildRequest, new()
		{
			// This is the point where the creator map first comes into being, unless a subclass
			// builds it earlier.
			if (_vehicleActorCreatorsByFactory == null)
			{
				CreateVehicleActorCreationModules();
			}

			if (_vehicleActorCreatorsByFactory.TryGetValue(GetMainVehicleFactory(), out IVehicleActorCreator vehicleActorCreator))
			{
				var buildRequest = vehicleActorCreator.PrepareBuildRequest<T>(buildParameters, useForPreloadingOnly);
				if (useForPreloadingOnly)
				{
					vehicleActorCreator.PreloadNotBuildableActorResources(buildRequest.Id);
				}
				else
				{
					vehicleActorCreator.PreloadRequestedActorResources(buildRequest.Id);
				}

				return buildRequest;
			}

			Logger.LogError(GetType().Name, "No actor creator found for the main factory.");
			return default;
		}

		public bool HasPreloadingOnlyBuildRequestForSaveData(VehicleSaveData vehicleSaveData)
		{
			return GetMainVehicleFactory().HasPreloadingOnlyBuildRequestForSaveData(vehicleSaveData);
		}

		/// <summary>
		/// The factories that have been preloaded when calling "PreloadVehicleActorResources" will have the boolean parameter before overriding the preloaded state as false.
		/// </summary>
		public bool TryCreateVehicleActorCreationOperation<T>(IVehicleActorBuildParameters buildParameters, out IAsyncOperation vehicleActorCreationOperation,
		                                                      bool useCreatorDefaultCreationCallback, IVehicleActorFactory factory = null)
			where T : IVehicleActorBuildRequest, new()
		{
			VehicleActorFactory targetFactory = (factory == null ? GetMainVehicleFactory() : factory) as VehicleActorFactory;
			if (_vehicleActorCreatorsByFactory != null && targetFactory != null && _vehicleActorCreatorsByFactory.TryGetValue(targetFactory, out IVehicleActorCreator vehicleActorCreator))
			{
				// Yields false without creating anything while the creator map is missing, or when
				// the given factory is not a VehicleActorFactory with a registered creator.
				vehicleActorCreationOperation = vehicleActorCreator.CreateActorAsyncOperation<T>(buildParameters, false, useCreatorDefaultCreationCallback);
				return true;
			}

			vehicleActorCreationOperation = null;
			return false;
		}

		/// <summary>
		/// The factory only has to be a non-null VehicleActorFactory with the map built. The
		/// operation itself comes from the race mode's creation submodule, and the chosen factory
		/// is not passed to it.
		/// </summary>
		public bool TryCreateVehicleActorCreationOperationInRaceMode<T>(IVehicleActorBuildParameters buildParameters, out IAsyncOperation vehicleActorCreationOperation,
		                                                                bool useCreatorDefaultCreationCallback, IVehicleActorFactory factory = null)
			where T : IVehicleActorBuildRequest, new()
		{
			VehicleActorFactory targetFactory = (factory == null ? GetMainVehicleFactory() : factory) as VehicleActorFactory;
			if (_vehicleActorCreatorsByFactory != null && targetFactory != null)
			{
				RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;
				if (raceMode != null &&
				    raceMode.TryGetFirstModuleOfType(out RaceModeVehiclesCreationModule vehiclesModule) &&
				    vehiclesModule.TryGetFirstSubModuleOfType(out IVehicleActorCreationModule vehicleActorCreationModule))
				{
					vehicleActorCreationOperation = vehicleActorCreationModule.CreateActorAsyncOperation<T>(buildParameters, useCreatorDefaultCreationCallback);
					return true;
				}
			}

			vehicleActorCreationOperation = null;
			return false;
		}

		/// <summary>
		/// Targets the source actor's parent factory rather than the main factory.
		/// </summary>
		public bool TryCreateVehicleActorCloningOperation<T>(IVehicleActor vehicleActor, out IAsyncOperation vehicleActorCreationOperation, bool useCreatorDefaultCreationCallback)
			where T : IVehicleActorBuildRequest, new()
		{
			if (TryGetClonedBuildParameters(vehicleActor, out var clonedBuildParameters, out var clonedFactory))
			{
				VehicleActorFactory targetFactory = clonedFactory as VehicleActorFactory;
				if (_vehicleActorCreatorsByFactory != null && targetFactory != null && _vehicleActorCreatorsByFactory.TryGetValue(targetFactory, out IVehicleActorCreator vehicleActorCreator))
				{
					vehicleActorCreationOperation = vehicleActorCreator.CreateActorAsyncOperation<T>(clonedBuildParameters, false, useCreatorDefaultCreationCallback);
					return true;
				}
			}

			vehicleActorCreationOperation = null;
			return false;
		}

		/// <summary>
		/// Same as TryCreateVehicleActorCloningOperation, but creation goes through the race mode's
		/// submodule, which does not receive the source's factory.
		/// </summary>
		public bool TryCreateVehicleActorCloningOperationInRaceMode<T>(IVehicleActor vehicleActor, out IAsyncOperation vehicleActorCreationOperation,
		                                                               bool useCreatorDefaultCreationCallback)
			where T : IVehicleActorBuildRequest, new()
		{
			if (TryGetClonedBuildParameters(vehicleActor, out var clonedBuildParameters, out var clonedFactory))
			{
				VehicleActorFactory targetFactory = clonedFactory as VehicleActorFactory;
				if (_vehicleActorCreatorsByFactory != null && targetFactory != null)
				{
					RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;
					if (raceMode != null &&
					    raceMode.TryGetFirstModuleOfType(out RaceModeVehiclesCreationModule vehiclesModule) &&
					    vehiclesModule.TryGetFirstSubModuleOfType(out IVehicleActorCreationModule vehicleActorCreationModule))
					{
						vehicleActorCreationOperation = vehicleActorCreationModule.CreateActorAsyncOperation<T>(clonedBuildParameters, useCreatorDefaultCreationCallback);
						return true;
					}
				}
			}

			vehicleActorCreationOperation = null;
			return false;
		}

		/// <summary>
		/// The null-conditional chain yields false when the actor, its builder, the request or the
		/// parameters are missing.
		/// </summary>
		public bool TryGetClonedBuildParameters(IVehicleActor vehicleActor, out IVehicleActorBuildParameters clonedBuildParameters, out IVehicleActorFactory factory)
		{
			var buildParameters = vehicleActor?.Builder?.BuildRequest?.BuildParameters;
			if (buildParameters != null)
			{
				clonedBuildParameters = buildParameters.Clone();
				factory = vehicleActor.Builder.ParentFactory;
				return true;
			}

			clonedBuildParameters = null;
			factory = null;
			return false;
		}

		/// <summary>
		/// Searches the factories registered with IActorFactoriesManager.Instance. Already
		/// deactivated actors are skipped, so an actor is not pooled twice. The search stops at the
		/// first match.
		/// </summary>
		public void DeactivateVehicleActor(int actorId)
		{
			List<IVehicleActorFactory> actorFactories = new List<IVehicleActorFactory>();
			if (IActorFactoriesManager.Instance.TryGetActorFactories(actorFactories))
			{
				int factoriesCount = actorFactories.Count;
				for (int i = 0; i < factoriesCount; i++)
				{
					IVehicleActorFactory actorFactory = actorFactories[i];
					int vehiclesCount = actorFactory.VehicleActorsCount;
					for (int j = 0; j < vehiclesCount; j++)
					{
						IVehicleActor vehicleActor = actorFactory.GetVehicleActorByIndex(j);
						if (vehicleActor != null && vehicleActor.ActorId == actorId && !vehicleActor.IsDeactivated())
						{
							actorFactory.DeactivateVehicleActor(vehicleActor);
							actorFactories.Clear();
							actorFactories = null;
							return;
						}
					}
				}
			}

			actorFactories.Clear();
			actorFactories = null;
		}

		/// <summary>
		/// Deletes each creator; the factories themselves are left to the base implementation.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (_vehicleActorCreatorsByFactory != null)
			{
				foreach (KeyValuePair<VehicleActorFactory, IVehicleActorCreator> vehicleActorCreatorPerFactory in _vehicleActorCreatorsByFactory)
				{
					vehicleActorCreatorPerFactory.Value.Delete();
				}

				_vehicleActorCreatorsByFactory.Clear();
				_vehicleActorCreatorsByFactory = null;
			}
		}

		/// <summary>
		/// Virtual so a subclass can build its own map. Only the main factory gets a creator here,
		/// and calling this again replaces the whole map.
		/// </summary>
		protected virtual void CreateVehicleActorCreationModules()
		{
			_vehicleActorCreatorsByFactory = new Dictionary<VehicleActorFactory, IVehicleActorCreator>();

			VehicleActorFactory mainVehicleFactory = GetMainVehicleFactory();
			_vehicleActorCreatorsByFactory.Add(mainVehicleFactory, new VehicleActorCreator(mainVehicleFactory));
		}
	}
}
