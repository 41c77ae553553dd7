/*
 * Quality asset holding a list of prefab GUIDs, a LOD bias multiplier with a default of 1 and a
 * shadow small-object cull ratio that the inspector limits to 0 to 0.1. All fields are public and
 * are read directly because the class has no accessors.
 */
using System;
using Drasario.Common.Quality;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Assertions;

namespace Drasario.GCU3.Graphics.Quality
{
	[CreateAssetMenu(fileName = "GCU3PrefabLodBiasQuality", menuName = "Drasario/GCU3/Graphics/Quality/GCU3PrefabLodBiasQuality", order = 0)]
	public class GCU3PrefabLodBiasQuality : Drasario.Common.Quality.Quality
	{
		[SerializeField]
		public string[] prefabGuids;

		/// <summary>
		/// The Range attribute limits only inspector editing; values set from code are not clamped
		/// here.
		/// </summary>
		[Range(0.0f, 0.1f)]
		[Tooltip("Fraction of the shadow ortho half-height below which an instance is " +
		         "culled from shadow cascade passes.\n" +
		         "0 = disabled (default). Useful range: [0.005, 0.03].\n" +
		         "Near cascades have a small ortho size so the threshold maps to fewer world-space metres; " +
		         "far cascades benefit most.")]
		[SerializeField]
		public float shadowSmallObjectCullRatio;

		[SerializeField]
		public float lodBiasMultiplier = 1f;
	}
	
}
