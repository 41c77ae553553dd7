/*
 * Serialized rewind settings: how many frames to record, defaulting to 1000, plus an addressable
 * asset reference. Both are exposed read-only.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;



namespace Drasario.Racing.Game
{
	public class RewindParameters : IGameModeModuleParameters
	{
		public int FramesToRecord => framesToRecord;
		public AssetReference Asset => asset;
		
		[SerializeField]
		[Tooltip("The number of frames to record for rewind.")]
		private int framesToRecord = 1000;

		[SerializeField]
		private AssetReference asset;
	}
}
