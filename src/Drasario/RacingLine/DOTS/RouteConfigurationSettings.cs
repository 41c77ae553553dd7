/*
 * Internal serializable settings for route selection. They store tag masks as plain ints and two
 * probabilities, and expose the raw masks through internal properties. BuildBlob turns each int
 * mask into a Common.BitArray and copies the probabilities unchanged into a RouteConfiguration
 * blob root. Registration with a BlobAssetDatabase goes through BlobifiableHelpers, and
 * GetBlobifiableInfo identifies the blob by _uniqueId with sub id 0.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RacingLine.DOTS
{
	internal class RouteConfigurationSettings : IRacingLineSettings, IBlobifiableWithInfo<RouteConfiguration>
	{
		[DtdSerializeField]
		[SerializeField]
		private int _uniqueId;

		[SerializeField]
		[Tooltip("")]
		[DtdSerializeField]
		private int _mainRouteTags;

		[SerializeField]
		[DtdSerializeField]
		[Tooltip("")]
		private int _alternativeRouteTags;

		[SerializeField]
		[DtdSerializeField]
		[Tooltip("Probability to take a route tagged as alternative.")]
		private float _alternativeRouteProbability;

		[SerializeField]
		[DtdSerializeField]
		[Tooltip("")]
		private int _shortcutRouteTags;

		[SerializeField]
		[Tooltip("Probability to take a route tagged as shortcut.")]
		[Range(0, 1)]
		[DtdSerializeField]
		private float _shortcutProbability;

		[SerializeField]
		[DtdSerializeField]
		[Tooltip("")]
		private int _reachableFromParallelRouteTags;

		internal int MainRoutesMask => _mainRouteTags;

		internal int AlternativeRoutesMask => _alternativeRouteTags;

		internal int ShortcutRoutesMask => _shortcutRouteTags;

		internal int ReachableFromParallelRoutesMask => _reachableFromParallelRouteTags;

		/// <summary>
		/// These methods are implemented explicitly, so they can be called only through an
		/// IBlobAssetDatabaseRegistrar reference.
		/// </summary>
		void IBlobAssetDatabaseRegistrar.RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
		{
			BlobifiableHelpers.TryAdd(this, blobAssetDatabase);
		}

		void IBlobAssetDatabaseRegistrar.UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
		{
			BlobifiableHelpers.TryRemove(this, blobAssetDatabase);
		}

		public void BuildBlob(ref Unity.Entities.BlobBuilder blobBuilder)
		{
			// ConstructRoot must run before any field is set. Each tag mask int becomes its own
			// BitArray, and the probabilities are copied unchanged into the Normalized fields.
			ref RouteConfiguration routeConfigurationBlob = ref blobBuilder.ConstructRoot<RouteConfiguration>();
			routeConfigurationBlob.MainRouteTagMask = new Common.BitArray(_mainRouteTags);
			routeConfigurationBlob.AlternativeRouteTagMask = new Common.BitArray(_alternativeRouteTags);
			routeConfigurationBlob.AlternativeRouteNormalizedProbability = _alternativeRouteProbability;
			routeConfigurationBlob.ShortcutRouteTagMask = new Common.BitArray(_shortcutRouteTags);
			routeConfigurationBlob.ShortcutRouteNormalizedProbability = _shortcutProbability;
			routeConfigurationBlob.ReachableFromParallelRouteSections = new Common.BitArray(_reachableFromParallelRouteTags);
		}

		public BlobifiableInfo GetBlobifiableInfo()
		{
			return BlobifiableInfo.CreateBlobifiableInfo<RouteConfiguration>(_uniqueId, 0);
		}
	}
}
