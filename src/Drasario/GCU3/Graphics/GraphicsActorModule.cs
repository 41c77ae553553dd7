/*
 * A per-vehicle actor module with two graphics jobs: it sets rendering-layer bits on the vehicle's
 * renderers, and it keeps an optional reflection probe instance parented to the vehicle. Renderers
 * are gathered at creation step 2, at construction if the vehicle is already at step 4, and again
 * once the pilot is instantiated. OnEnable runs on creation completion or at construction at step
 * 4. It subscribes to quality changes, game mode start and stop, and race events. All of these
 * events lead to OnQualityChanged, which chooses a prefab and rebuilds the probe only when that
 * prefab changes. Delete removes the subscriptions and destroys the probe.
 */
using Drasario.Game.Actor;
using Drasario.GCU3.Pilot;
using Drasario.Graphics.Streamline;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using UnityEngine;
using Drasario.Core.Game;
using Drasario.Graphics.Quality;
using Drasario.Graphics;

namespace Drasario.GCU3.Graphics {
	public class GraphicsActorModule : IActorModule, IPreloadInitializationActorModule {
		private static readonly string CARS_RENDERING_LAYER_NAME = "Cars";
		private static readonly string SPLIT1_RENDERING_LAYER_NAME = "CarSplit1";
		private static readonly string SPLIT2_RENDERING_LAYER_NAME = "CarSplit2";

		/// <summary>
		/// The probe sits one unit above the vehicle's origin, in the vehicle's local space.
		/// </summary>
		private static readonly Vector3 REFLECTION_PROBE_OFFSET = new Vector3(0, 1, 0);

		private VehicleActor _vehicleActor = null;
		private PilotActorModule _pilotModule = null;
		/// <summary>
		/// Single-bit mask for the Cars layer, built in the constructor.
		/// </summary>
		private uint _carsRenderingLayerMask = 0;
		/// <summary>
		/// Both split layer bits ORed together; a renderer carrying either bit counts as split.
		/// </summary>
		private uint _splitRenderingLayerMask = 0;
		private Renderer[] _renderers = null;
		private GraphicsActorModuleReflectionProbeQuality _reflectionProbeQuality;
		private VehicleMirrorsQuality _mirrorQuality;
		
		/// <summary>
		/// The live probe instance. _reflectionProbePrefab records the prefab it came from, so a
		/// change of prefab can be detected.
		/// </summary>
		private GameObject _reflectionProbe = null;
		private GameObject _reflectionProbePrefab = null;
		private Drasario.Racing.Game.RaceMode _raceMode = null;
		private IRaceStartPlacingModule _raceStartPlacingModule = null;
		/// <summary>
		/// True between a successful placement or race start and the race finishing or restarting.
		/// </summary>
		private bool _isRacing = false;
		private bool _isInteriorHotSpot = false;

		public GraphicsActorModule(VehicleActor vehicleActor) {
			// NameToRenderingLayer gives a layer index, and shifting it turns that index into that
			// layer's mask bit.
			this._carsRenderingLayerMask = 1u << RenderingLayerMask.NameToRenderingLayer(GraphicsActorModule.CARS_RENDERING_LAYER_NAME);
			this._splitRenderingLayerMask = 1u << RenderingLayerMask.NameToRenderingLayer(GraphicsActorModule.SPLIT1_RENDERING_LAYER_NAME);
			this._splitRenderingLayerMask |= 1u << RenderingLayerMask.NameToRenderingLayer(GraphicsActorModule.SPLIT2_RENDERING_LAYER_NAME);

			this._vehicleActor = vehicleActor;
			this._vehicleActor.CreationCompletedEvent += this.OnCreationCompleted;
			this._vehicleActor.CreationStepChangedEvent += this.CreationStepChanged;

			// If the vehicle is already at step 4, the renderer grab and the enable that the
			// creation events would trigger are run here directly.
			if (this._vehicleActor.CurrentCreationStep == 4) {
				this.GrabRenderersAndMaterials();
				this.OnEnable();
			}
		}

		public void PreloadInitialize() {
			// The out argument writes straight into the field, so the field holds the module found
			// or the lookup's default.
			if (this._vehicleActor.TryGetFirstModule(out this._pilotModule)) {
				this._pilotModule.PilotInstantiated += this.OnPilotInstantiated;
			}
		}

		public void Delete() {
			if (this._pilotModule != null) {
				this._pilotModule.PilotInstantiated -= this.OnPilotInstantiated;
				this._pilotModule = null;
			}

			this._vehicleActor.CreationCompletedEvent -= this.OnCreationCompleted;
			this._vehicleActor.CreationStepChangedEvent -= this.CreationStepChanged;

			// Runs while _vehicleActor is still set; it is cleared only afterwards.
			this.OnDisable();

			this._vehicleActor = null;
			this._renderers = null;
			this._reflectionProbeQuality = null;
			this._reflectionProbePrefab = null;
		}

		public void CameraHotspotChanged(bool isInteriorHotspot) {
			// Only a real switch between interior and exterior causes a probe re-evaluation.
			if (isInteriorHotspot != this._isInteriorHotSpot) {
				this._isInteriorHotSpot = isInteriorHotspot;
				this.OnQualityChanged();
			}
		}

		private void OnCreationCompleted(IBuilderAccessor obj) {
			this.OnEnable();
		}

		private void CreationStepChanged(IBuilderAccessor obj, int creationStep) {
			// Renderers are gathered at step 2; later steps do not gather them again.
			if (creationStep == 2) {
				this.GrabRenderersAndMaterials();
			}
		}

		private void OnEnable() {
			GraphicsQuality.qualityChangedEventHandlers += this.OnQualityChanged;
			BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted += this.OnGameModeChanged;
			BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped += this.OnGameModeChanged;

			this.SubscribeToRaceMode();
			this.OnQualityChanged();
		}

		private void OnDisable() {
			GraphicsQuality.qualityChangedEventHandlers -= this.OnQualityChanged;
			if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance) {
				BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted -= this.OnGameModeChanged;
				BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped -= this.OnGameModeChanged;
			}

			this.UnsubscribeFromRaceMode();
			DestroyReflectionProbe();
		}

		/// <summary>
		/// Any mode start or stop rebinds to the current mode, which leaves _raceMode null when
		/// that mode is not a race.
		/// </summary>
		private void OnGameModeChanged(IGameMode gameMode) {
			this.UnsubscribeFromRaceMode();
			this.SubscribeToRaceMode();

			this.OnQualityChanged();
		}

		private void SubscribeToRaceMode() {
			this._raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;
			// Picks up a race that is already under way when binding late.
			this._isRacing = this._raceMode != null && this._raceMode.IsRaceStarted;
			if (this._raceMode != null) {
				this._raceMode.RaceStarted += this.OnRaceStarted;
				this._raceMode.RaceFinished += this.OnRaceFinished;
				this._raceMode.RestartRace += this.OnRestartRace;

				// The placing module is optional; without it, only RaceStarted sets _isRacing.
				if (this._raceMode.TryGetFirstModuleOfType(out this._raceStartPlacingModule)) {
					this._raceStartPlacingModule.VehiclesPlaced += this.OnVehiclesPlaced;
				}
			}
		}

		private void UnsubscribeFromRaceMode() {
			if (this._raceStartPlacingModule != null) {
				this._raceStartPlacingModule.VehiclesPlaced -= this.OnVehiclesPlaced;
				this._raceStartPlacingModule = null;
			}

			if (this._raceMode != null) {
				this._raceMode.RaceStarted -= this.OnRaceStarted;
				this._raceMode.RaceFinished -= this.OnRaceFinished;
				this._raceMode.RestartRace -= this.OnRestartRace;
				this._raceMode = null;
			}
			// Reset so that a mode that is not a race never counts as racing.
			this._isRacing = false;
		}

		private void OnVehiclesPlaced(IRaceStartPlacingModule sender, bool isPlacementSuccessful) {
			// A failed placement leaves _isRacing unchanged.
			if (isPlacementSuccessful) {
				this._isRacing = true;
				this.OnQualityChanged();
			}
		}

		private void OnRaceStarted() {
			this._isRacing = true;
			this.OnQualityChanged();
		}

		private void OnRaceFinished(bool playerGaveUp, float time) {
			this._isRacing = false;
			this.OnQualityChanged();
		}

		private void OnRestartRace() {
			this._isRacing = false;
			this.OnQualityChanged();
		}

		private void OnQualityChanged() {
			// The probe quality is looked up with this vehicle's own user tags.
			this._reflectionProbeQuality = GraphicsQuality.GetQuality<GraphicsActorModuleReflectionProbeQuality>(this._vehicleActor.UserQualityTags, true);
			
			GameObject prefab = this._reflectionProbeQuality.prefab;
			// Mirror quality is fetched only when the asset asks for it; otherwise it is null and
			// the interior check below never drops the prefab.
			this._mirrorQuality = this._reflectionProbeQuality.disableIfMirrorsAreEnabled ? GraphicsQuality.GetQuality<VehicleMirrorsQuality>(null, true) : null;
			// In the interior view with mirrors enabled, no probe is used.
			if (this._isInteriorHotSpot && this._mirrorQuality != null && this._mirrorQuality.Enabled) {
				prefab = null;
			}

			if (prefab != null) {
				// Outside an active race, a prefab whose probe refreshes OnStart is dropped, so
				// such probes exist only while racing.
				if (this._raceMode == null || !this._isRacing) {
					DrasarioReflectionProbe reflectionProbe = prefab.GetComponent<DrasarioReflectionProbe>();
					if (reflectionProbe.Data.refreshMode == ReflectionProbeRefreshMode.OnStart) {
						prefab = null;
					}
				}
			}

			// If the prefab changed, including a change to null, the old instance is destroyed.
			// The tracked prefab is cleared so that the next block creates the new one.
			if (this._reflectionProbePrefab != prefab) {
				this._reflectionProbePrefab = null;
				DestroyReflectionProbe();
			}

			// If the prefab is unchanged, nothing happens, so repeated events do not rebuild the
			// probe.
			if (this._reflectionProbePrefab == null && prefab != null) {
				this._reflectionProbePrefab = prefab;
				CreateReflectionProbe();
			}
		}

		private void CreateReflectionProbe() {
			// Parenting the probe to the vehicle makes it follow the car.
			this._reflectionProbe = GameObject.Instantiate(this._reflectionProbePrefab, this._vehicleActor.transform);
			this._reflectionProbe.transform.localPosition = GraphicsActorModule.REFLECTION_PROBE_OFFSET;
		}

		private void DestroyReflectionProbe() {
			if (this._reflectionProbe != null) {
				// DestroyImmediate removes the old probe before any replacement is instantiated in
				// the same pass.
				GameObject.DestroyImmediate(this._reflectionProbe);
				this._reflectionProbe = null;
			}
		}

		private void OnPilotInstantiated(GameObject pilot) {
			// The handler unsubscribes itself, so it runs once per subscription.
			this._pilotModule.PilotInstantiated -= this.OnPilotInstantiated;
			this.GrabRenderersAndMaterials();
		}

		private void GrabRenderersAndMaterials() {
			// The true argument includes inactive children, so renderers that are currently hidden
			// are tagged too.
			this._renderers = this._vehicleActor.GetComponentsInChildren<Renderer>(true);
			this.UpdateRenderersAndMaterials();
		}

		private void UpdateRenderersAndMaterials() {
			int length = this._renderers.Length;
			for (int index = 0; index < length; ++index) {
				// A renderer on either split layer has the Cars bit cleared; every other renderer
				// gets the Cars bit set.
				if ((this._renderers[index].renderingLayerMask & this._splitRenderingLayerMask) == 0) {
					this._renderers[index].renderingLayerMask |= this._carsRenderingLayerMask;
				}
				else {
					this._renderers[index].renderingLayerMask &= ~this._carsRenderingLayerMask;
				}
				// Bit 0 is cleared on every renderer, whichever branch was taken.
				this._renderers[index].renderingLayerMask &= 0xfffffffe; //0xfffffffe = ~defaultLayerMask
			}
		}

		/// <summary>
		/// The lifecycle hooks below do nothing; this module is driven by the events it subscribes
		/// to.
		/// </summary>
		public void Activate() {
			
		}
		
		public void Deactivate() {
			
		}

		public void OnModuleAdded(IActorModule addedModule) {
			
		}

		public void OnModuleRemoved(IActorModule removedModule) {
			
		}

		public void OnModuleAttached() {
			
		}

		public void OnModuleDetached() {
			
		}
	}
}
