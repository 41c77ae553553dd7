/*
 * Creates racer vehicles and turns each one into a registered racer once it exists. Batch methods
 * start one async actor build per racer and group them in a ParallelAsyncOperations. Each build is
 * mapped to its racer data in a dictionary and reports back through OnVehicleActorCreated. That
 * callback finds the data, creates the racer with the right view type and registers it. It then
 * configures input, the automatic gearbox, collision mass and shadows, and finally unpauses the
 * vehicle simulation. Sub-modules and the start placing module are looked up lazily and cached,
 * and Delete aborts builds still in flight.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Markers;
using Drasario.Racing.Racer;
using Drasario.Vehicle;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;
using Debug = Drasario.Common.IDrasarioLogger;



namespace Drasario.Racing.Game
{
	public class RaceModeVehiclesCreationModule : IRaceModeVehiclesCreationModule
	{
		#region SubModules

		/// <summary>
		/// Fetched from this module's sub-modules on first use and then cached. When none exists it
		/// logs and returns null, and the next access tries the lookup again.
		/// </summary>
		protected IVehicleActorCreationModule VehicleActorCreationModule
		{
			get
			{
				if (_vehicleActorCreationModule == null && !TryGetFirstSubModuleOfType(out _vehicleActorCreationModule))
				{
					Debug.LogError<RacingTags>(GetType().Name, "This module should have a submodule of type IVehicleActorCreationModule");
				}

				return _vehicleActorCreationModule;
			}
		}

		/// <summary>
		/// Same lazy, cached sub-module lookup, for the racer factory.
		/// </summary>
		protected IRacerCreationModule RacerCreationModule
		{
			get
			{
				if (_racerCreationModule == null && !TryGetFirstSubModuleOfType(out _racerCreationModule))
				{
					Debug.LogError<RacingTags>(GetType().Name, "This module should have a submodule of type IRacerCreationModule");
				}

				return _racerCreationModule;
			}
		}

		/// <summary>
		/// Looked up on the game mode itself rather than among the sub-modules, and cached once
		/// found.
		/// </summary>
		protected IRaceStartPlacingModule RaceStartPlacingModule
		{
			get
			{
				if (_raceStartPlacingModule == null && !GameMode.TryGetFirstModuleOfType(out _raceStartPlacingModule))
				{
					Debug.LogError<RacingTags.Vehicle>(GetType().Name, "No IRaceStartPlacingModule found");
				}

				return _raceStartPlacingModule;
			}
		}

		#endregion
		
		public RaceModeVehiclesCreationModule(IGameMode gameMode) : base(gameMode)
		{
		}

		/// <summary>
		/// After the base cleanup, it unhooks the callback from every tracked build and aborts
		/// those not done, so none of them reaches OnVehicleActorCreated afterwards. The dictionary
		/// is then cleared and set to null.
		/// </summary>
		public override void Delete()
		{
			base.Delete();

			//Abort pending creations
			if (_racerDataPerActorCreationOperation != null)
			{
				foreach (KeyValuePair<IAsyncOperation, IRacerData> keyValue in _racerDataPerActorCreationOperation)
				{
					var operation = keyValue.Key;
					operation.Done -= OnVehicleActorCreated;
					if (!operation.IsDone)
					{
						operation.Abort();
					}
				}

				_racerDataPerActorCreationOperation.Clear();
				_racerDataPerActorCreationOperation = null;
			}
		}

		#region VehiclesCreation

		/// <summary>
		/// Starts every player's build immediately and returns them grouped. An empty list gives a
		/// group with no operations.
		/// </summary>
		public override IAsyncOperation CreatePlayersVehicles(List<PlayerRacerData> playersData, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData = null)
		{
			var operations = new ParallelAsyncOperations();

			foreach (PlayerRacerData data in playersData)
			{
				operations.AddOperation(CreatePlayerVehicleActor(data, vehicleCreationGlobalSettings, additionalData));
			}

			return operations;
		}

		/// <summary>
		/// All opponents are built from the single vehicle actor passed in, whereas players use the
		/// race mode's VehiclePrefab.
		/// </summary>
		public override IAsyncOperation CreateOpponentsVehicles(List<OpponentRacerData> opponentRacersData, VehicleActor vehicleActor, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData = null)
		{
			var operations = new ParallelAsyncOperations();

			foreach (OpponentRacerData data in opponentRacersData)
			{
				operations.AddOperation(CreateOpponentVehicleActor(data, vehicleActor, vehicleCreationGlobalSettings, additionalData));    //Each vehicle instantiation is async
			}

			return operations;
		}

		protected override IAsyncOperation CreatePlayerVehicleActor(PlayerRacerData playerData, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData = null)
		{
			// GameMode must be a RaceMode, since the result of the cast is dereferenced directly.
			var raceMode = GameMode as RaceMode;

			VehicleActorBuildParameters buildRequestParameters = 
				CreateVehicleBuildParametersData(raceMode.VehiclePrefab.gameObject, playerData, vehicleCreationGlobalSettings, additionalData);
			
			var asyncInstantiationOperation = CreateActorAsyncOperation(buildRequestParameters);
			
			asyncInstantiationOperation.Done += OnVehicleActorCreated;
			// The operation becomes a dictionary key so the callback can find its player data.
			// Dictionary.Add throws if the same operation instance is added twice.
			_racerDataPerActorCreationOperation.Add(asyncInstantiationOperation, playerData);

			return asyncInstantiationOperation;
		}

		protected override IAsyncOperation CreateOpponentVehicleActor(OpponentRacerData opponentRacerData, VehicleActor vehicleActor, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData = null)
		{
			VehicleActorBuildParameters buildRequestParameters =
				CreateVehicleBuildParametersData(vehicleActor.gameObject, opponentRacerData, vehicleCreationGlobalSettings, additionalData);
			
			var asyncInstantiationOperation = CreateActorAsyncOperation(buildRequestParameters);

			asyncInstantiationOperation.Done += OnVehicleActorCreated;
			_racerDataPerActorCreationOperation.Add(asyncInstantiationOperation, opponentRacerData);

			return asyncInstantiationOperation;
		}

		/// <summary>
		/// Virtual hook for changing how the actor build starts. By default it delegates to the
		/// actor creation sub-module with a VehicleActorBuildRequest.
		/// </summary>
		protected virtual IAsyncOperation CreateActorAsyncOperation(VehicleActorBuildParameters actorBuildParameters)
		{
			IAsyncOperation asyncInstantiationOperation = VehicleActorCreationModule.CreateActorAsyncOperation<VehicleActorBuildRequest>(actorBuildParameters);
			
			return asyncInstantiationOperation;
		}

		/// <summary>
		/// Dynamics come from the racer's profile. The parent is the race mode's GameObjectRoot, or
		/// its own transform when that is null, and the spawn position and rotation come from the
		/// start placing module. Only player data supplies input controller parameters; for other
		/// racers they stay null. Returns null after logging when there is no placing module or it
		/// finds no spawn location.
		/// </summary>
		protected virtual VehicleActorBuildParameters CreateVehicleBuildParametersData(GameObject actorPrefab, IRacerData racerData, VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData)
		{
			var raceMode = GameMode as RaceMode;

			var dynamicsInitData = new VehicleActorDynamicsModule.DynamicsInitializationParameters(racerData.VehicleDynamicsProfile);
			
			Transform parentTransform = raceMode.GameObjectRoot != null ? raceMode.GameObjectRoot : raceMode.transform;
			
			RacerPlacementData racerPlacementData = racerData.RacerPlacementData;
			if (RaceStartPlacingModule != null && RaceStartPlacingModule.TryGetRaceStartSpawnLocation(racerPlacementData, out Vector3 location, out Vector3 rotation))
			{
				RacerCreationData creationData = racerData.RacerCreationData;
				
				VehicleInputControllerActorModuleParameters inputControllerParameters = null;
				if(racerData is PlayerRacerData playerRacerData)
				{
					inputControllerParameters = new VehicleInputControllerActorModuleParameters(playerRacerData.VehicleInputController);
				}
				
				var networkInitParameters = new IVehicleActorNetworkModule.NetworkInitializationParameters(vehicleCreationGlobalSettings.isMultiplayer, (byte)creationData.RacerId, creationData.IsLocal);
				return new VehicleActorBuildParameters(actorPrefab, racerData, location, rotation, 
					vehicleCreationGlobalSettings.useFrontPosition, parentTransform, dynamicsInitData, 
					networkInitParameters,
					inputControllerParameters,
					true, 
					additionalData);
			}
			else
			{
				Debug.LogError<ILoggerTag>(" Couldn't find a raceStartingModule in the current GameMode. Can't place vehicle!");
				return null;
			}
		}
		#endregion VehiclesCreation

		#region EventCallbacks

		/// <summary>
		/// Unsubscribes itself first, so each operation is handled once. A result of the wrong type
		/// or a missing racers management module ends the handler early, before the simulation is
		/// unpaused. Entries stay in the dictionary after handling until Delete clears them.
		/// </summary>
		private void OnVehicleActorCreated(IAsyncOperation asyncOperation)
		{
			asyncOperation.Done -= OnVehicleActorCreated;
			VehicleActorCreationAsyncOperation vehicleActorAsyncOperation = asyncOperation as VehicleActorCreationAsyncOperation;
			if (vehicleActorAsyncOperation == null)
			{
				Debug.LogError<RacingTags.Vehicle>(GetType().Name, "The async operation is not of the right type");
				return;
			}
		
			
			VehicleActor actor = vehicleActorAsyncOperation.VehicleActor;

			IRacersManagementModule racersManagementModule = null;
			if (!GameMode.TryGetFirstModuleOfType(out racersManagementModule))
			{
				Debug.LogError<RacingTags.Vehicle>(GetType().Name, "The RaceMode should have a IRacersManagementModule");
				return;
			}
			
			IVehicleActorDynamicsModule vehicleActorDynamicsModule = actor.DynamicsModule;
			// Null-conditional because the actor may have no dynamics module; later steps check
			// vehicleDynamics before using it.
			Dynamics vehicleDynamics = vehicleActorDynamicsModule?.Dynamics;
			
			if (_racerDataPerActorCreationOperation.TryGetValue(asyncOperation, out IRacerData racerData))
			{
				IRacer racer;
				// Split-screen players use their racer id as the split view index. A generic Split
				// view is narrowed by local player count: 3 gives Split_3, 4 gives Split_4, and
				// any other count gives Split_2.
				if (racerData is SplitscreenPlayerRacerData splitscreenPlayerRacerData)
				{
					var viewType = splitscreenPlayerRacerData.ViewType;
					if (viewType == RacerViewType.Split)
						viewType = (GameMode.Data as RaceModeData).GetLocalPlayerCount() switch { 3 => RacerViewType.Split_3, 4 => RacerViewType.Split_4, _ => RacerViewType.Split_2 };
					racer = CreateRacer(actor, racersManagementModule,
						racerData, GameMode as RaceMode, viewType, splitscreenPlayerRacerData.RacerId);
				}
				else if (racerData is PlayerRacerData)
				{
					racer = CreateRacer(actor, racersManagementModule,
						racerData, GameMode as RaceMode, RacerViewType.FullScreen);
				}
				else
				{
					racer = CreateRacer(actor, racersManagementModule,
						racerData, GameMode as RaceMode, RacerViewType.UnRendered);
				}

				// When the dynamics' controller is an input mixer, a new PlayerInputController is
				// attached as an additional input controller.
				if (vehicleDynamics != null && vehicleDynamics.InputController is IInputControllerMixer iInputControllerMixer)
				{
					var playerInputController = new PlayerInputController();

					vehicleDynamics.SetAdditionInputController(playerInputController);
				}
				
				// CreateRacer returns null when registration is refused, so the setup below runs
				// only for registered racers. Hero racers get the game controller, and if input is
				// locked on creation the game mode is added as a preventer for engine, steering,
				// brake and gearbox.
				if (racer != null)
				{
					if (racerData.RacerCreationData.IsHero)
					{
						racer.EnableGameController(true);
					
						if (racerData.RacerCreationData.IsLockedInputOnCreation)
						{
							racer.AddPreventerInputEngine(GameMode);
							racer.AddPreventerInputSteering(GameMode);
							racer.AddPreventerInputBrake(GameMode);
							racer.AddPreventerInputGearBox(GameMode);
						}
					}
					else
					{
						// Non-hero automatic racers have their dynamics module switched to
						// automatic and their input controller replaced with a fresh
						// PlayerInputController.
						if (racerData.RacerCreationData.IsAutomatic && vehicleActorDynamicsModule != null && vehicleDynamics != null)
						{
							vehicleActorDynamicsModule.IsAutomatic = true;
						
							var playerInputController = new PlayerInputController();
							vehicleDynamics.SetInputController(playerInputController);
						}
					}

					// Collision mass scale comes from the racer's profile. Every child mesh
					// renderer takes the shadow casting mode from the actor's quality settings.
					if (vehicleDynamics != null)
					{
						vehicleDynamics.CollisionMassScale = racerData.VehicleDynamicsProfile.CollisionMassScale;
						
						List<MeshRenderer> meshRenderers = new List<MeshRenderer>(8);
						vehicleDynamics.transform.GetComponentsInChildrenExclusively(ref meshRenderers);
						ShadowCastingMode shadowCastingMode = actor.QualityModule.ShadowsQuality.CastingMode;
						foreach (MeshRenderer meshRenderer in meshRenderers)
						{
							meshRenderer.shadowCastingMode = shadowCastingMode;
						}
					}
				}
			}
			else
			{
				Debug.LogError<RacingTags.Vehicle>(GetType().Name, "Racer data not found for Actor " + actor.name);
			}

			// Runs even when the racer data was missing or registration failed, as long as
			// dynamics exist.
			if (vehicleDynamics != null)
			{
				vehicleDynamics.TryPauseSimulation(false);
			}
		}
		#endregion
		
		/// <summary>
		/// Creates the racer through the factory sub-module and registers it, returning null if
		/// TryAddRacer refuses it.
		/// </summary>
		private Racer.IRacer CreateRacer(IVehicleActor actor, IRacersManagementModule racersManagementModule, IRacerData racerData, RaceMode raceMode, RacerViewType viewType = RacerViewType.UnRendered, int splitViewIndex = 0)
		{
			IRacer iRacer = RacerCreationModule.CreateRacer(raceMode, actor, racerData, viewType, splitViewIndex);
			if (!racersManagementModule.TryAddRacer(iRacer))
			{
				return null;
			}

			return iRacer;
		}
		
		/// <summary>
		/// Maps each started build to the racer data it was started for; Delete sets it to null.
		/// </summary>
		private Dictionary<IAsyncOperation, IRacerData> _racerDataPerActorCreationOperation = new Dictionary<IAsyncOperation, IRacerData>();
		private IRacerCreationModule _racerCreationModule;
		private IRaceStartPlacingModule _raceStartPlacingModule;
		private IVehicleActorCreationModule _vehicleActorCreationModule;
	}
}
