/*
 * Serializable settings for one kind of mesh hotspot: the child name used to find hotspot
 * transforms in a building, the engineer usages it allows (all of them by default) and an
 * addressable reference to its animation controller.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Game.PerformanceShop
{
	[Serializable]
	public class EngineerHotSpotData
	{
		[SerializeField]
		private string _hotSpotName = "H_";
		public string HotSpotName => _hotSpotName;

		[SerializeField]
		private Engineers.EngineerPOIUsageFlags _usageFlags = Engineers.EngineerPOIUsageFlags.Everything;
		public Engineers.EngineerPOIUsageFlags UsageFlags => _usageFlags;

		[SerializeField]
		private AssetReference _hotSpotAnimationControllerAssetReference;
		public AssetReference HotSpotAnimationControllerAssetReference => _hotSpotAnimationControllerAssetReference;
	}
}
