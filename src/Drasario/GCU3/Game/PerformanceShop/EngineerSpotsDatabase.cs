/*
 * Asset listing the hotspot kinds that buildings can expose to engineers. BuildingEngineerSpots
 * reads it to find mesh spots.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Drasario.Common;
using Drasario.GCU3.Game.Engineers;

namespace Drasario.GCU3.Game.PerformanceShop
{
	[UseVisualElements]
	public class EngineerSpotsDatabase : ScriptableObject
	{
		[SerializeField]
		private List<EngineerHotSpotData> _handledEngineerSpots = new List<EngineerHotSpotData>();

		public List<EngineerHotSpotData> HandledEngineerSpots => _handledEngineerSpots;

		/// <summary>
		/// Matches by substring in list order: the first entry whose name occurs in hotSpotName
		/// wins. With entries H_ then H_Wheel, the name H_Wheel_01 gets the H_ entry's reference.
		/// Returns null when no entry matches, and hotSpotName must not be null.
		/// </summary>
		public AssetReference RetrieveAnimatorControllerReference(string hotSpotName)
		{
			foreach(EngineerHotSpotData engineerHotSpotData in _handledEngineerSpots)
			{
				if(hotSpotName.Contains(engineerHotSpotData.HotSpotName))
				{
					return engineerHotSpotData.HotSpotAnimationControllerAssetReference;
				}
			}
			return null;
		}
	}
}
