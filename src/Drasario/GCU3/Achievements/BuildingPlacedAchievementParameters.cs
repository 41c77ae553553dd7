/*
 * Serialized list of building blueprint ids that count toward the building placement achievement,
 * read by index.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
	/// <summary>
    /// This class contains data for the building placement aquired achievement.
    /// </summary>
	[Serializable]
	internal sealed class BuildingPlacedAchievementParameters : AchievementParameter
	{
		[SerializeField]
		[UniqueIdLinkerAttribute(typeof(BuildingBlueprint))]
		private List<UniqueId> _availableBuildings;

		internal int AvailableBuildingsCount => _availableBuildings.Count;

		/// <summary>
		/// The list is not bounds-checked here, so index must be in the range 0 to
		/// AvailableBuildingsCount - 1.
		/// </summary>
		internal UniqueId GetAvailableBuildingIdAt(int index)
		{
			return _availableBuildings[index];
		}
	}
}
