/*
 * A quality asset with per-layer placement settings, holding four LayerQuality entries by default,
 * the same number as the importance levels before Count.
 */
using Drasario.Common.Quality;
using System;
using UnityEngine;

namespace Drasario.Graphics.Quality
{
	[CreateAssetMenu(fileName = "ProceduralPlacementQuality", menuName = "Drasario/Graphics/SRP/Quality/ProceduralPlacementQuality", order = 0)]
	public class ProceduralPlacementQuality : Common.Quality.Quality
	{
		public enum LayerQualityImportance
		{
			Low,
			Medium,
			High,
			VeryHigh,
			/// <summary>
			/// Count equals 4, the length of the default layerQualities array.
			/// </summary>
			Count,
		}

		[Serializable]
		public struct LayerQuality
		{
			public bool enabled;
			[Min(0)]
			public float maxDistanceRatio;
			[Min(0.01f)]
			public float footprintScale;

			/// <summary>
			/// Builds a new value on each access: enabled, with both factors at 1.
			/// </summary>
			public static LayerQuality Default => new LayerQuality
			{
				enabled = true,
				maxDistanceRatio = 1f,
				footprintScale = 1f,
			};
		}
		
		public LayerQuality[] layerQualities = {
			LayerQuality.Default,
			LayerQuality.Default,
			LayerQuality.Default,
			LayerQuality.Default,
		};
	}
}
