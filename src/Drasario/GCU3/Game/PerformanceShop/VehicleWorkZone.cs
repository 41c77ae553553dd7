/*
 * Holds several groups of hand-placed work spots around a vehicle. On every enable it gives each
 * group this object's transform as root, and it can set the validity of all their spots at once.
 * It is not an EngineerWorkZone, so BuildingEngineerSpots does not collect these spots.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.GCU3.Game.Engineers;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class VehicleWorkZone : MonoBehaviour
	{
		[SerializeField, HideInInspector]
		private List<WorkSpotGroup> _workSpotGroups = new List<WorkSpotGroup>();
		public List<WorkSpotGroup> WorkSpotGroups => _workSpotGroups;

		public void OnEnable()
		{
			foreach(WorkSpotGroup workSpotGroup in WorkSpotGroups)
			{
				workSpotGroup._SetRuntimeRootTransform(transform);
			}
		}

		public void SetValidState(EngineerPOIStatus newStatus)
		{
			foreach(WorkSpotGroup group in WorkSpotGroups)
			{
				for(int i = 0; i < group.WorkSpots.Count; ++i)
				{
					group.WorkSpots[i].SetValidity(newStatus);
				}
			}
		}
	}
}
