/*
 * Keeps the set of engineer work spots a building offers, and keeps the game mode's
 * EngineersPOIModule registration in step with that set. RefreshSpots first reconciles mesh spots,
 * which are built from building children whose names match the spots database, and it fetches the
 * POI module along the way. It then adds the SimpleWorkSpots of each EngineerWorkZone found under
 * the building. Spots that disappear are deleted and unregistered, new ones are registered, and
 * mesh spots still present keep the same object. Delete, SetValidState and RetrieveEligibleSpots
 * all act on this same list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game.Engineers;
using Object = UnityEngine.Object;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class BuildingEngineerSpots : IDeletable
	{
		/// <summary>
		/// Mesh spots and zone spots share this list. Contains and Remove compare by reference,
		/// because none of the spot types shown override Equals.
		/// </summary>
		private List<IEngineerRuntimeSpot> _runtimeSpots = new List<IEngineerRuntimeSpot>();

		/// <summary>
		/// Filled through an out argument by RefreshMeshRuntimeSpots. Zone spots are registered
		/// with it only when it is not null.
		/// </summary>
		private EngineersPOIModule _poiModule;

		public void Delete()
		{
			// Unregistering comes first, so the module drops the spots before Delete marks each
			// one Invalid_Destroyed.
			if(_poiModule != null)
			{
				_poiModule.UnregisterMultiplePOI(_runtimeSpots);
				_poiModule = null;
			}

			for(int i = 0; i < _runtimeSpots.Count; ++i)
			{
				_runtimeSpots[i].Delete();
			}
			_runtimeSpots.Clear();
		}

		public void RefreshSpots(IBuilding building)
		{
			RefreshMeshRuntimeSpots(building);

			// Passing true also returns zones on inactive objects, so their spots are collected
			// while the zone is disabled.
			EngineerWorkZone[] engineerZones = building.GetComponentsInChildren<EngineerWorkZone>(true);

			foreach(EngineerWorkZone workZone in engineerZones)
			{
				// Exact type match: subclasses of EngineerWorkZone are skipped here. Zone spots
				// already held are not added or registered again.
				if(workZone.GetType() == typeof(EngineerWorkZone))
				{
					// Gathered separately so that only spots new to this building are registered,
					// and a spot listed twice in one group is added once.
					List<IEngineerRuntimeSpot> newZoneSpots = new List<IEngineerRuntimeSpot>();
					foreach(IEngineerRuntimeSpot zoneSpot in workZone.WorkSpotGroup.WorkSpots)
					{
						if(!_runtimeSpots.Contains(zoneSpot) && !newZoneSpots.Contains(zoneSpot))
						{
							newZoneSpots.Add(zoneSpot);
						}
					}
					_runtimeSpots.AddRange(newZoneSpots);
					_poiModule?.RegisterMultiplePOI(newZoneSpots);
				}
			}
		}

		/// <summary>
		/// Appends to the caller's list without clearing it first. A spot counts when IsEligible
		/// holds, which by default means Valid and Empty.
		/// </summary>
		public void RetrieveEligibleSpots(ref List<IEngineerRuntimeSpot> eligibleFreeSpots)
		{
			foreach(IEngineerRuntimeSpot spot in _runtimeSpots)
			{
				if(spot.IsEligible())
				{
					eligibleFreeSpots.Add(spot);
				}
			}
		}

		public void SetValidState(EngineerPOIStatus newStatus)
		{
			for(int i = 0; i < _runtimeSpots.Count; ++i)
			{
				_runtimeSpots[i].SetValidity(newStatus);
			}
		}

		private void RefreshMeshRuntimeSpots(IBuilding building)
		{
			IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;
			if(currentGameMode == null)
			{
				return;
			}

			if(!currentGameMode.TryGetFirstModuleOfType(out _poiModule))
			{
				return;
			}

			EngineerSpotsDatabase spotsDatabase = _poiModule.SpotsDatabase;
			if(spotsDatabase == null)
			{
				IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop.Engineers>($"No {nameof(EngineerSpotsDatabase)} is referenced in game mode's {nameof(EngineersPOIModule)} !");
				return;
			}

			// Snapshot of the mesh spots held before this pass; each one found again is removed
			// from it, so what remains afterwards is the set to delete. Example: held spots for
			// H_Lift and H_Bench, and the rebuild finds only H_Lift plus a new H_Desk. The H_Lift
			// spot is kept, H_Bench is deleted and unregistered, and a fresh H_Desk spot is
			// created and registered.
			List<EngineerRuntimeMeshSpot> previousMeshSpots = new List<IEngineerRuntimeSpot>(_runtimeSpots).ConvertAllSubClassOf<EngineerRuntimeMeshSpot>();
			List<IEngineerRuntimeSpot> currentSpots = new List<IEngineerRuntimeSpot>();
			List<Transform> foundObjects = new List<Transform>();
			for(int i = 0; i < spotsDatabase.HandledEngineerSpots.Count; ++i)
			{
				EngineerHotSpotData handledSpot = spotsDatabase.HandledEngineerSpots[i];
				// foundObjects is reused for every database entry and emptied at the end of each
				// one, so one entry's matches are not handled again for the next.
				building.transform.FindChildrenRecursively(handledSpot.HotSpotName, ref foundObjects);
				for(int j = 0; j < foundObjects.Count; ++j)
				{
					Transform hotSpotTransform = foundObjects[j];
					EngineerRuntimeMeshSpot meshSpot = FindExistingMeshRuntimeSpot(handledSpot, hotSpotTransform);
					if(meshSpot == null)
					{
						// new hotspot
						currentSpots.Add(new EngineerRuntimeMeshSpot(handledSpot, hotSpotTransform));
						continue;
					}

					// transform could have been destroyed and then recreated (when the building scene also uses baked scene prefab version)
					if(meshSpot.RuntimeTransform == null)
					{
						meshSpot.RuntimeTransform = hotSpotTransform;
					}

					// the spot already exists, don't delete it
					if(previousMeshSpots.Contains(meshSpot))
					{
						previousMeshSpots.Remove(meshSpot);
					}
				}
				foundObjects.Clear();
			}

			// clean up the useless remainings
			for(int i = 0; i < previousMeshSpots.Count; ++i)
			{
				previousMeshSpots[i].Delete();
				_runtimeSpots.Remove(previousMeshSpots[i]);
			}

			_runtimeSpots.AddRange(currentSpots);

			// The module receives exactly this pass's removals and additions.
			_poiModule.UnregisterMultiplePOI(previousMeshSpots);
			_poiModule.RegisterMultiplePOI(currentSpots);
		}

		/// <summary>
		/// A held mesh spot matches when it comes from the same database entry (compared by
		/// reference) and either owns this exact transform or, once its transform is destroyed, had
		/// the same name. Returns the first match, or null if there is none.
		/// </summary>
		private EngineerRuntimeMeshSpot FindExistingMeshRuntimeSpot(EngineerHotSpotData spotData, Transform transform)
		{
			foreach(IEngineerRuntimeSpot runtimeSpot in _runtimeSpots)
			{
				if(!(runtimeSpot is EngineerRuntimeMeshSpot meshRuntimeSpot))
				{
					continue;
				}

				if(meshRuntimeSpot.SpotData == spotData
					&& (meshRuntimeSpot.RuntimeTransform == transform || (meshRuntimeSpot.RuntimeTransform == null && meshRuntimeSpot.RuntimeTransformName == transform.name)))
				{
					return meshRuntimeSpot;
				}
			}

			return null;
		}
	}
}
