/*
 * Places a pilot model in a vehicle's seat when the actor module initializes, then merges the
 * pilot's renderers into the vehicle's LOD group up to the quality's LOD level. If the pilot has a
 * PilotBaker, ScheduleBake receives this module and the quality; ConvertPilotToStaticMesh swaps
 * the skinned pilot for baked static meshes that this module then owns. For the player in local
 * multiplayer, head-layer transforms are gathered and moved to that split's head layer once the
 * race starts. Delete destroys the pilot and baked meshes and unhooks the race event.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Game.Actor;
using Drasario.GCU3.Actor;
using Drasario.GCU3.Extensions;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.Pilot
{
	public sealed class PilotActorModule : IActorModule, IDeletable, IInitializationActorModule
	{
		private VehicleActor _vehicleActor;
		private bool _isPlayer;
		private PilotActorModuleSettings _settings;

		private GameObject _pilot;
		private Transform _pilotTransform;
		public Transform PilotTransform => _pilotTransform;

		/// <summary>
		/// Meshes made with new Mesh at runtime belong to no GameObject, so CleanBakedMeshes
		/// destroys them explicitly.
		/// </summary>
		private List<Mesh> _instanciatedBakedMeshes;


		/// <summary>
		/// Filled only for the player in local multiplayer and read in OnSplitRaceStarted.
		/// </summary>
		private List<Transform> _headTransforms;
		private IGCU3RaceMode _raceMode;
		private RacersManagementModule _racersModule;
		private List<IRacer> _racers;


		/// <summary>
		/// Removing before adding means a handler added twice is still called only once per raise.
		/// </summary>
		public event Action<GameObject> PilotInstantiated
		{
			add
			{
				_pilotInstanciatedEvent -= value;
				_pilotInstanciatedEvent += value;
			}

			remove => _pilotInstanciatedEvent -= value;
		}

		private Action<GameObject> _pilotInstanciatedEvent;


		public PilotActorModule(VehicleActor vehicleActor, bool isPlayer, PilotActorModuleSettings settings)
		{
			_vehicleActor = vehicleActor;
			_isPlayer = isPlayer;
			_settings = settings;
		}

		#region IDeletable
		/// <summary>
		/// Each piece is null-checked, so Delete also runs cleanly when Initialize returned early
		/// or never ran.
		/// </summary>
		public void Delete()
		{
			_vehicleActor = null;
			_settings = null;

			_pilotTransform = null;
			if (_pilot != null)
			{
				GameObject.Destroy(_pilot);
				_pilot = null;
			}
			_pilotInstanciatedEvent = null;

			if (_instanciatedBakedMeshes != null)
			{
				CleanBakedMeshes();
				_instanciatedBakedMeshes = null;
			}

			if (_headTransforms != null)
			{
				_headTransforms.Clear();
				_headTransforms = null;
			}

			if(_raceMode != null)
			{
				// Unhooks here in case Delete comes before the race starts; otherwise
				// OnSplitRaceStarted has already unhooked itself.
				_raceMode.RaceStarted -= OnSplitRaceStarted;
				_raceMode = null;
			}

			_racersModule = null;

			if (_racers != null)
			{
				_racers.Clear();
				_racers = null;
			}
		}
		#endregion IDeletable

		#region IInitializationActorModule
		/// <summary>
		/// This is async void, so the caller regains control at Task.Yield, before LOD merging,
		/// baking and the event have happened.
		/// </summary>
		public async void Initialize()
		{
			GameObject resourcePrefab = _isPlayer ? _settings.PlayerPilotPrefab : _settings.GetRandomOpponentPilotPrefab();

			UserQualityTags vehicleTags = _vehicleActor.GetUserQualityTags();
			PilotQuality pilotQuality = QualityManager.GetQuality<PilotQuality>(vehicleTags);

			// Without a prefab there is no pilot, and PilotInstantiated is never raised.
			if (resourcePrefab == null)
			{
				return;
			}

			// If the seat search returns null, the pilot is parented to the vehicle root.
			Transform pilotSeat = _vehicleActor.transform.FindChildRecursively(_settings.SeatTransformName) ?? _vehicleActor.transform;

			// The per-model offset plus the global offset; a model with no entry and the default
			// global offset gives (0, -0.27, -0.04).
			Vector3 offset = _settings.GetPositionOffset(_vehicleActor.VehicleModel.UniqueId) + _settings.GlobalOffset;

			_pilot = GameObject.Instantiate(resourcePrefab, pilotSeat);
			_pilotTransform = _pilot.transform;
			_pilotTransform.localPosition = offset;

			await Task.Yield();

			// A missing quality still raises the event so listeners get the pilot, but LOD merging
			// and baking are skipped.
			if (pilotQuality == null)
			{
				_pilotInstanciatedEvent?.Invoke(_pilot);

				IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"Pilot Quality is null for tags {vehicleTags} on actor {_vehicleActor}.");
				return;
			}

			UpdatePilotLODs(pilotQuality);

			if (_pilot.TryGetComponent(out PilotBaker pilotBaker))
			{
				pilotBaker.ScheduleBake(this, pilotQuality); // Async request
			}

			IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;

			// The tests run in order and all must pass; TryGetFirstModuleOfType runs last and
			// fills _racersModule.
			if(_isPlayer && currentGameMode.Data is GCU3RaceModeData raceModeData && raceModeData.IsLocalMultiplayer() && currentGameMode is IGCU3RaceMode raceMode && raceMode.TryGetFirstModuleOfType(out _racersModule))
			{
                _racers = new List<IRacer>(2);

                _raceMode = raceMode;
				_raceMode.RaceStarted += OnSplitRaceStarted;

                Transform pilotTransform = _pilotTransform;
                // Transforms on this layer are collected into _headTransforms so they can be moved
                // to another layer later.
                int headLayer = LayerMask.NameToLayer("Head");

                pilotTransform.TryFindChildMatchingLayerRecursively(in headLayer, ref _headTransforms);
            }

			_pilotInstanciatedEvent?.Invoke(_pilot);
		}

		/// <summary>
		/// Walks backwards so that RemoveAt never shifts an item that has not been visited yet.
		/// </summary>
		private void CleanBakedMeshes()
		{
			for (int i = _instanciatedBakedMeshes.Count - 1; i >= 0; i--)
			{
				GameObject.Destroy(_instanciatedBakedMeshes[i]);
				_instanciatedBakedMeshes.RemoveAt(i);
			}
		}

		/// <summary>
		/// Needs a live _pilot and a prefab whose instance has MeshRenderer and MeshFilter
		/// components. Each skinned renderer, inactive ones included, becomes a static copy with
		/// its current pose baked into a new mesh, placed under a StaticPilot group that takes the
		/// old pilot's parent, position and rotation.
		/// </summary>
		public void ConvertPilotToStaticMesh(PilotQuality staticPilotQuality)
		{
			Transform pilotParent = _pilot.transform.parent;

			List<SkinnedMeshRenderer> nonStaticRenderers = new List<SkinnedMeshRenderer>();
			_pilot.GetComponentsInChildren(true, nonStaticRenderers);

			GameObject staticRendererGroup = new GameObject("StaticPilot");
			staticRendererGroup.transform.parent = pilotParent;
			staticRendererGroup.transform.position = _pilot.transform.position;
			staticRendererGroup.transform.rotation = _pilot.transform.rotation;

			List<Renderer> bakedRenderer = new List<Renderer>();

			// Created on the first conversion; later conversions append to it, and Delete frees
			// every mesh in it.
			if (_instanciatedBakedMeshes == null)
			{
				_instanciatedBakedMeshes = new List<Mesh>();
			}

			foreach (SkinnedMeshRenderer skinnedRenderer in nonStaticRenderers)
			{
				MeshRenderer staticRenderer = GameObject.Instantiate(staticPilotQuality.StaticMeshRendererPrefab, staticRendererGroup.transform).GetComponent<MeshRenderer>();
				staticRenderer.transform.position = skinnedRenderer.transform.position;
				staticRenderer.transform.rotation = skinnedRenderer.transform.rotation;

				Mesh bakedMesh = new Mesh();
				skinnedRenderer.BakeMesh(bakedMesh);

				List<Material> clonedMaterials = new List<Material>();
				skinnedRenderer.GetMaterials(clonedMaterials);

				staticRenderer.gameObject.GetComponent<MeshFilter>().mesh = bakedMesh;
				staticRenderer.SetMaterials(clonedMaterials);

				_instanciatedBakedMeshes.Add(bakedMesh);
				bakedRenderer.Add(staticRenderer);
			}

			// The static group replaces the pilot, so Delete and later LOD updates act on it
			// instead.
			GameObject.Destroy(_pilot);
			_pilot = staticRendererGroup;
			_pilotTransform = staticRendererGroup.transform;

			UpdatePilotLODs(staticPilotQuality);
		}

		/// <summary>
		/// Adds every active pilot renderer to the vehicle LODs below pilotQuality.LodLevel and
		/// keeps each transition height. With LodLevel 2 and four LODs, LODs 0 and 1 gain the pilot
		/// while LODs 2 and 3 do not, so the pilot vanishes past the second transition; LodLevel 0
		/// adds it nowhere.
		/// </summary>
		private void UpdatePilotLODs(PilotQuality pilotQuality)
		{
			List<Renderer> pilotRenderers = new List<Renderer>();
			_pilot.GetComponentsInChildren(pilotRenderers);

			LODGroup vehicleLODGroup = _vehicleActor.GetLODGroup();
			LOD[] lods = vehicleLODGroup.GetLODs();

			for (int i = 0; i < lods.Length; i++)
			{
				if (pilotQuality.LodLevel <= i)
				{
					break;
				}

				LOD lod = lods[i];

				List<Renderer> mergedRenderers = new List<Renderer>(pilotRenderers);
				mergedRenderers.AddRange(lod.renderers);

				LOD mergedLod = new LOD(lod.screenRelativeTransitionHeight, mergedRenderers.ToArray());
				lods[i] = mergedLod;
			}

			vehicleLODGroup.SetLODs(lods);
		}

        /// <summary>
        /// Unhooks first so it runs at most once. It finds the player racer driving this vehicle
        /// and moves each head transform to the Head- layer named for that racer's split; for
        /// example, racer Id 1 uses LAYERS_BY_SPLIT[1] as the suffix.
        /// </summary>
        private void OnSplitRaceStarted()
        {
			_raceMode.RaceStarted -= OnSplitRaceStarted;

            if(_headTransforms == null)
			{
				return;
			}


			_racersModule.GetPlayerRacers(ref _racers);

			IRacer racer;


            for (int i = 0, count = _racers.Count; i < count; i++)
            {
                racer = _racers[i];

				if(racer.VehicleActor.ActorId != _vehicleActor.ActorId)
				{
					continue;
				}

                int splitId = racer.Id;

				// The racer Id indexes the split table directly, so it must be within the table's
				// bounds.
				string splitIdentifier = RacerView.LAYERS_BY_SPLIT[splitId];
				int head_SplitId_Layer = LayerMask.NameToLayer($"Head-{splitIdentifier}");


                for (int j = 0, count2 = _headTransforms.Count; j < count2; j++)
				{
					_headTransforms[j].gameObject.layer = head_SplitId_Layer;
				}
				
				// Stops at the first racer driving this vehicle.
				return;
            }
        }
        #endregion IInitializationActorModule

        #region IActorModule
        /// <summary>
        /// The IActorModule hooks do nothing; all the work runs in Initialize, Delete and the
        /// race-start handler.
        /// </summary>
        public void Activate()
		{
		}

		public void Deactivate()
		{
		}

		public void OnModuleAdded(IActorModule addedModule)
		{
		}

		public void OnModuleAttached()
		{
		}

		public void OnModuleDetached()
		{
		}

		public void OnModuleRemoved(IActorModule removedModule)
		{
		}
		#endregion IActorModule
	}
}
