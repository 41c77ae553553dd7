/*
 * Holds the list of RaceMarkerModelSet assets. TryGetVehiclePresetBank scans it in order and
 * returns the first set whose UniqueId equals the given one, or null and false when none matches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Markers
{
	public class RaceMarkerModelSetContainer : ScriptableObject
	{
		public IReadOnlyList<RaceMarkerModelSet> RaceMarkerModelSetList
		{
			get
			{
				return _raceMarkerModelSetList;
			}
		}

		public bool TryGetVehiclePresetBank(Core.UniqueId uniqueId, out RaceMarkerModelSet raceMarkerModelSet)
		{
			foreach(RaceMarkerModelSet item in _raceMarkerModelSetList)
			{
				if (uniqueId == item.UniqueId)
				{
					raceMarkerModelSet = item;
					return true;
				}
			}
			raceMarkerModelSet = null;
			return false;
		}

		[SerializeField]
		private List<RaceMarkerModelSet> _raceMarkerModelSetList = new List<RaceMarkerModelSet>();
	}
}
