/*
 * Keeps a registry of actor factories and, for each traffic factory, a TrafficActorCreator, and
 * sends requests to build, preload, clone and deactivate traffic actors through them. Awake fills
 * the factory list with one TrafficActorFactory. The factory-to-creator map is built only by the
 * first PreloadTrafficActorResources call, so the creation and cloning methods return false before
 * that call. Creation goes either straight to a factory's creator or, in the RaceMode variants, to
 * the TrafficActorCreationModule found in the current race mode. OnDestroy deletes every factory
 * and creator and drops both collections.
 */
using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing;
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.GCU3.Actor
{
	using RaceMode = Drasario.Racing.Game.RaceMode;
    public class TrafficActorFactoryManager : IGenericManager<TrafficActorFactoryManager>
    {
		/// <summary>
		/// Registered factories in insertion order; null until AddFactory first runs and reset to
		/// null by OnDestroy, in which case lookups report nothing found.
		/// </summary>
		private List<IActorFactory> _factories = null;
		/// <summary>
		/// One creator per traffic factory; stays null until PreloadTrafficActorResources builds
		/// it, and every creation and cloning method checks for that null.
		/// </summary>
		private Dictionary<TrafficActorFactory, TrafficActorCreator> _trafficActorCreatorsByFactory = null;

        protected override void OnDestroy()
        {
            base.OnDestroy();

			// Factories are deleted before the creators, and both collections are then set to null
			// so later lookups return false.
			if (_factories != null)
			{
				int count = _factories.Count;
				for (int i = 0; i < count; i++)
				{
					_factories[i].Delete();
				}
				_factories.Clear();
				_factories = null;
			}

			if (_trafficActorCreatorsByFactory != null)
			{
				foreach (var pair in _trafficActorCreatorsByFactory)
				{
					pair.Value.Delete();
				}
				_trafficActorCreatorsByFactory.Clear();
				_trafficActorCreatorsByFactory = null;
			}
		}

		protected override void Awake()
		{
			base.Awake();
			
			Initialize();
        }

		public void Initialize()
		{
			CreateFactories();
		}

		/// <summary>
		/// Returns the first registered factory that is a T, in the order the factories were added;
		/// with no list or no match the out value is default and the result is false.
		/// </summary>
		public bool TryGetActorFactory<T>(out T factory) where T : IActorFactory
		{
			if (_factories == null)
			{
				factory = default;
				return false;
			}

			int count = _factories.Count;
			for (int i = 0; i < count; i++)
			{
				factory = _factories[i] as T;
				if (factory != null)
				{
					return true;
				}
			}

			factory = default;
			return false;
		}
		/// <summary>
		/// Fills the caller's list with every registered factory that is a T; the list is cleared
		/// first, so it ends empty whenever false is returned.
		/// </summary>
		public bool TryGetActorFactories<T>(List<T> factories) where T : IActorFactory
		{
			factories.Clear();

			if (_factories == null)
			{
				return false;
			}

			int count = _factories.Count;
			for (int i = 0; i < count; i++)
			{
				var factory = _factories[i] as T;
				if (factory != null)
				{
					factories.Add(factory);
				}
			}

			return factories.Count != 0;
		}

		/// <summary>
		/// Registers a single TrafficActorFactory, initialized with 16, which becomes the factory
		/// GetMainVehicleFactory returns.
		/// </summary>
		public void CreateFactories()
		{
			var mainActorFactory = new TrafficActorFactory();
			mainActorFactory.Initialize(16);
			
			AddFactory(mainActorFactory);
		}

		/// <summary>
		/// Null when no TrafficActorFactory is registered.
		/// </summary>
		public TrafficActorFactory GetMainVehicleFactory()
		{
			if (TryGetActorFactory(out TrafficActorFactory actorFactory))
			{
				return actorFactory;
			}
			return null;
		}

		/// <summary>
		/// Builds the creator map on first use, then asks the main factory's creator for a build
		/// request. With useForPreloadingOnly the request's resources are preloaded as not
		/// buildable; otherwise they are preloaded as requested for building. The request is
		/// returned in both cases so the caller can refer to it by Id. Logs an error and returns
		/// null when the main factory has no creator.
		/// </summary>
		public TrafficActorBuilderRequest PreloadTrafficActorResources<T>(TrafficActorBuildParameters buildParameters, bool useForPreloadingOnly) where T : TrafficActorBuilderRequest, new()
		{
			if (_trafficActorCreatorsByFactory == null)
			{
				CreateTrafficActorCreationModules();
			}

			if (_trafficActorCreatorsByFactory.TryGetValue(GetMainVehicleFactory(), out TrafficActorCreator trafficActorCreator))
			{
				var buildRequest = trafficActorCreator.PrepareBuildRequest(buildParameters, useForPreloadingOnly);
				if (useForPreloadingOnly)
				{
					trafficActorCreator.PreloadNotBuildableActorResources(buildRequest.Id);
				}
				else
				{
					trafficActorCreator.PreloadRequestedActorResources(buildRequest.Id);
				}
				return buildRequest;
			}

			Drasario.Common.Logger.LogError(this.GetType().Name, "No actor creator found for the main factory.");
			return null;
		}

		/// <summary>
		/// Delegates to the main factory, so a TrafficActorFactory must be registered.
		/// </summary>
		public bool HasPreloadingOnlyBuildRequestForSaveData(VehicleSaveData vehicleSaveData)
		{
			return GetMainVehicleFactory().HasPreloadingOnlyBuildRequestForSaveData(vehicleSaveData);
        }

        /// <summary>
        /// Uses the given factory or, when it is null, the main one. Returns false with a null
        /// operation when the creator map has not been built yet or that factory has no entry in
        /// it.
        /// </summary>
        public bool TryCreateTrafficActorCreationOperation<T>(TrafficActorBuildParameters buildParameters, out IAsyncOperation trafficActorCreationOperation,
			bool useCreatorDefaultCreationCallback, TrafficActorFactory factory = null) where T : TrafficActorBuilderRequest, new()
		{
			TrafficActorFactory vehicleFactory = (factory != null) ? factory : GetMainVehicleFactory();
			if (_trafficActorCreatorsByFactory != null && vehicleFactory != null
				&& _trafficActorCreatorsByFactory.TryGetValue(vehicleFactory, out TrafficActorCreator trafficActorCreator))
			{
				trafficActorCreationOperation = trafficActorCreator.CreateActorAsyncOperation(buildParameters, false, useCreatorDefaultCreationCallback);
				return true;
			}

			trafficActorCreationOperation = null;
			return false;
		}
		

		/// <summary>
		/// Makes the same factory and creator-map checks as the non-race variant, but these only
		/// gate the call. The operation comes from the first TrafficActorCreationModule under the
		/// first RaceModeVehiclesCreationModule of the current game mode. The result is false when
		/// that mode is not a RaceMode or either module is missing.
		/// </summary>
		public bool TryCreateTrafficActorCreationOperationInRaceMode<T>(TrafficActorBuildParameters buildParameters, out IAsyncOperation TrafficActorCreationOperation,
			bool useCreatorDefaultCreationCallback, TrafficActorFactory factory = null) where T : TrafficActorBuilderRequest, new()
		{
			TrafficActorFactory vehicleFactory = (factory != null) ? factory : GetMainVehicleFactory();
			if (_trafficActorCreatorsByFactory != null && vehicleFactory != null)
			{
				RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;
				if (raceMode != null &&
					raceMode.TryGetFirstModuleOfType(out RaceModeVehiclesCreationModule raceModeVehiclesCreationModule) &&
					raceModeVehiclesCreationModule.TryGetFirstSubModuleOfType(out TrafficActorCreationModule trafficActorCreationModule))
				{
					TrafficActorCreationOperation = trafficActorCreationModule.CreateActorAsyncOperation<T>(buildParameters, useCreatorDefaultCreationCallback);
					return true;
				}
			}

			TrafficActorCreationOperation = null;
			return false;
		}

		/// <summary>
		/// Rebuilds an existing actor from a clone of its build parameters, using the creator of
		/// the factory that built it rather than the main factory.
		/// </summary>
		public bool TryCreateTrafficActorCloningOperation<T>(TrafficActor trafficActor, out IAsyncOperation TrafficActorCreationOperation,
			bool useCreatorDefaultCreationCallback) where T : TrafficActorBuilderRequest, new()
		{
			if (TryGetClonedBuildParameters(trafficActor, out TrafficActorBuildParameters clonedBuildParameters, out TrafficActorFactory factory))
			{
				TrafficActorFactory vehicleFactory = factory;
				if (_trafficActorCreatorsByFactory != null && vehicleFactory != null &&
					_trafficActorCreatorsByFactory.TryGetValue(vehicleFactory, out TrafficActorCreator trafficActorCreator))
				{
					TrafficActorCreationOperation = trafficActorCreator.CreateActorAsyncOperation(clonedBuildParameters, false, useCreatorDefaultCreationCallback);
					return true;
				}
			}

			TrafficActorCreationOperation = null;
			return false;
		}

		/// <summary>
		/// Clones the actor's build parameters as TryCreateTrafficActorCloningOperation does, then
		/// hands them to the current race mode's TrafficActorCreationModule under the same
		/// conditions as TryCreateTrafficActorCreationOperationInRaceMode.
		/// </summary>
		public bool TryCreateTrafficActorCloningOperationInRaceMode<T>(TrafficActor trafficActor, out IAsyncOperation trafficActorCreationOperation,
			bool useCreatorDefaultCreationCallback) where T : TrafficActorBuilderRequest, new()
		{
			if (TryGetClonedBuildParameters(trafficActor, out TrafficActorBuildParameters clonedBuildParameters, out TrafficActorFactory factory))
			{
				TrafficActorFactory vehicleFactory = factory;
				if (_trafficActorCreatorsByFactory != null && vehicleFactory != null)
				{
					RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;
					if (raceMode != null &&
						raceMode.TryGetFirstModuleOfType(out RaceModeVehiclesCreationModule raceModeVehiclesCreationModule) &&
						raceModeVehiclesCreationModule.TryGetFirstSubModuleOfType(out TrafficActorCreationModule trafficActorCreationModule))
					{
                        trafficActorCreationOperation = trafficActorCreationModule.CreateActorAsyncOperation<T>(clonedBuildParameters, useCreatorDefaultCreationCallback);
						return true;
					}
				}
			}

            trafficActorCreationOperation = null;
			return false;
		}

		/// <summary>
		/// The null-conditional chain makes a null actor, builder, build request or parameter set
		/// all end in false with both out values null; on success the factory is the builder's
		/// ParentFactory.
		/// </summary>
		public bool TryGetClonedBuildParameters(TrafficActor trafficActor, out TrafficActorBuildParameters clonedBuildParameters, out TrafficActorFactory factory)
		{
			TrafficActorBuildParameters actorBuildParameters = trafficActor?.Builder?.BuildRequest?.BuildParameters;
			if (actorBuildParameters != null)
			{
				clonedBuildParameters = actorBuildParameters.Clone();
				factory = trafficActor.Builder.ParentFactory;
				return true;
			}

			clonedBuildParameters = null;
			factory = null;
			return false;
		}

		/// <summary>
		/// Scans the actors of every registered TrafficActorFactory by index and deactivates only
		/// the first one with the given id that is not already deactivated; an unknown id changes
		/// nothing.
		/// </summary>
		public void DeactivateTrafficActor(int actorId)
		{
			List<TrafficActorFactory> allActorFactories = new List<TrafficActorFactory>();
			if (TrafficActorFactoryManager.Instance.TryGetActorFactories(allActorFactories))
			{
				int numberOfFactories = allActorFactories.Count;
				for (int i = 0; i < numberOfFactories; i++)
				{
					TrafficActorFactory trafficActorFactory = allActorFactories[i];
					int numberOfActors = trafficActorFactory.TrafficActorsCount;
					for (int j = 0; j < numberOfActors; j++)
					{
						TrafficActor actor = trafficActorFactory.GetTrafficActorByIndex(j);
						if (actor != null && actor.ActorId == actorId && !actor.IsDeactivated())
						{
							trafficActorFactory.DeactivateTrafficActor(actor);
							allActorFactories.Clear();
							allActorFactories = null;
							return;
						}
					}
				}
			}

			allActorFactories.Clear();
			allActorFactories = null;
        }

		/// <summary>
		/// Maps the main factory to a new creator; because the method is virtual, a subclass can
		/// register creators for other factories.
		/// </summary>
		protected virtual void CreateTrafficActorCreationModules()
		{
			_trafficActorCreatorsByFactory = new Dictionary<TrafficActorFactory, TrafficActorCreator>();
			TrafficActorFactory vehicleFactory = GetMainVehicleFactory();
			_trafficActorCreatorsByFactory.Add(vehicleFactory, new TrafficActorCreator(vehicleFactory));
		}

		/// <summary>
		/// Ignores null and any factory already in the list, so registering the same instance twice
		/// keeps one entry.
		/// </summary>
		protected void AddFactory(IActorFactory factory)
		{
			if (factory == null)
			{
				return;
			}

			if (_factories == null)
			{
				_factories = new List<IActorFactory>();
			}

			if (!_factories.Contains(factory))
			{
				_factories.Add(factory);
			}
		}
	}
}
