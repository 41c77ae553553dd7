/*
 * A serializable list of SimpleWorkSpots that a zone component fills and roots at its own
 * transform, with a random pick among them for assigning work.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3.Game.Engineers;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
	[Serializable]
	public class WorkSpotGroup
	{
		[SerializeField, HideInInspector]
		private List<SimpleWorkSpot> _workSpots = new List<SimpleWorkSpot>();
		public List<SimpleWorkSpot> WorkSpots => _workSpots;

		public void _SetRuntimeRootTransform(Transform rootTransform)
		{
			foreach(SimpleWorkSpot spot in WorkSpots)
			{
				spot._SetRuntimeRootTransform(rootTransform);
			}
		}

		/// <summary>
		/// By default picks uniformly among empty spots; otherwise among all spots. If every spot
		/// is taken, it warns and still returns a random spot, which may be occupied: with three
		/// spots all occupied, one of the three comes back. Returns null only when the group has no
		/// spots.
		/// </summary>
		public SimpleWorkSpot GetRandomSpot(bool onlyConsiderEmptySpots = true)
		{
			if(WorkSpots.Count == 0)
			{
				IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop>("No work spot at all available in that zone !");
				return null;
			}

			List<SimpleWorkSpot> matchingSpots = new List<SimpleWorkSpot>();
			if(onlyConsiderEmptySpots)
			{
				matchingSpots = WorkSpots.FindAll(spot => spot.CurrentOccupation == RuntimeSpotOccupation.Empty);
			}
			else
			{
				matchingSpots = WorkSpots;
			}

			if(matchingSpots.Count > 0)
			{
				// The int overload of Range excludes the maximum, so the index falls between 0 and
				// Count - 1.
				int randomIndex = UnityEngine.Random.Range(0, matchingSpots.Count);
				return matchingSpots[randomIndex];
			}

			IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop>("No free work spot available in that zone ! check there is enough for that type of job ! Root transform of Workspot 0 : " + WorkSpots[0].RuntimeRootTransform);
			return WorkSpots[UnityEngine.Random.Range(0, WorkSpots.Count)];
		}
	}
}
