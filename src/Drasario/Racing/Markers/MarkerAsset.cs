/*
 * Data asset that pairs an addressable asset reference with the road width it suits; both are set
 * in the inspector.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.Racing.Markers
{
	public class MarkerAsset : ScriptableObject
	{
		public float RoadWidth
		{
			get
			{
				return _roadWidth;
			}
		}

		public AssetReference Asset
		{
			get
			{
				return _asset;
			}
		}

		[SerializeField]
		private float _roadWidth;

		[SerializeField]
		private AssetReference _asset;
	}
}
