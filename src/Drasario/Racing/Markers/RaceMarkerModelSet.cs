/*
 * Uniquely identified set of marker prefabs. For start, checkpoint and end it also holds lists of
 * MarkerAsset variants, from which one is picked by road width.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Racing.Markers
{
	[UseVisualElements]
	public class RaceMarkerModelSet : ScriptableObject, IUnique
	{
		public IRaceMarkerObject StartPrefab
		{
			get
			{
				return _startPrefab;
			}
		}

		public IRaceMarkerObject CheckpointPrefab
		{
			get
			{
				return _checkpointPrefab;
			}
		}

		public IRaceMarkerObject EndPrefab
		{
			get
			{
				return _endPrefab;
			}
		}

		public Core.UniqueId UniqueId
		{
			get
			{
				return _uniqueId;
			}
		}

		public MarkerAsset GetStartMarkerAsset(float roadWidth)
		{
			return GetAssetWithNearestRoadWidth(_startAssets, roadWidth);
		}

		public MarkerAsset GetCheckpointMarkerAsset(float roadWidth)
		{
			return GetAssetWithNearestRoadWidth(_checkpointAssets, roadWidth);
		}

		public MarkerAsset GetEndMarkerAsset(float roadWidth)
		{
			return GetAssetWithNearestRoadWidth(_endAssets, roadWidth);
		}

		/// <summary>
		/// Prefers the narrowest asset at least as wide as the road, within kEpsilon, and otherwise
		/// the widest narrower one. Null or empty lists give null, and null entries are logged and
		/// skipped. With widths 6, 8 and 12, road 9 picks 12, road 14 picks 12 as the widest below,
		/// and road 8.00005 picks 8.
		/// </summary>
		private MarkerAsset GetAssetWithNearestRoadWidth(System.Collections.Generic.List<MarkerAsset> markerAssets, float roadWidth)
		{
			if (markerAssets == null || markerAssets.Count == 0)
				return null;
			// The two Difference variables hold the best widths found so far, not differences.
			MarkerAsset closestPositiveAsset = null;
			float closestPositiveDifference = float.PositiveInfinity;
			MarkerAsset closestNegativeAsset = null;
			float closestNegativeDifference = float.NegativeInfinity;
			const float kEpsilon = 1e-4f;
			for (int i = 0; i < markerAssets.Count; i++)
			{
				MarkerAsset markerAsset = markerAssets[i];
				if (markerAsset == null)
				{
					IDrasarioLogger.LogError<RacingTags>($"MarkerAsset at index {i} is null.");
					continue;
				}

				float currentRoadWidth = markerAsset.RoadWidth;
				bool isMarkerAssetPositiveDifference = currentRoadWidth + kEpsilon >= roadWidth;
				bool isMarkerAssetNegativeDifference = currentRoadWidth - kEpsilon <= roadWidth;
				// Strict comparisons keep the earlier asset when two have equal width.
				if (isMarkerAssetPositiveDifference && currentRoadWidth < closestPositiveDifference)
				{
					closestPositiveAsset = markerAsset;
					closestPositiveDifference = currentRoadWidth;
				}
				if (isMarkerAssetNegativeDifference && currentRoadWidth > closestNegativeDifference)
				{
					closestNegativeAsset = markerAsset;
					closestNegativeDifference = currentRoadWidth;
				}
			}

			// An asset that fits the road always wins over a narrower one.
			if (closestPositiveAsset != null)
				return closestPositiveAsset;

			return closestNegativeAsset;
		}

		[SerializeField]
		private Core.UniqueId _uniqueId = Core.UniqueId.NeedsRegistration;

		[Header("Model")]
		[SerializeField]
		private IRaceMarkerObject _startPrefab = null;

		[SerializeField]
		private IRaceMarkerObject _checkpointPrefab = null;

		[SerializeField]
		private IRaceMarkerObject _endPrefab = null;


		[Header("Assets")]

		[SerializeField]
		private System.Collections.Generic.List<MarkerAsset> _startAssets = new System.Collections.Generic.List<MarkerAsset>();

		[SerializeField]
		private System.Collections.Generic.List<MarkerAsset> _checkpointAssets = new System.Collections.Generic.List<MarkerAsset>();

		[SerializeField]
		private System.Collections.Generic.List<MarkerAsset> _endAssets = new System.Collections.Generic.List<MarkerAsset>();
	}
}
