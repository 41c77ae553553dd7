using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes
{
	// ====================================================================== //
	public class LeaderboardMenuModuleParameters : IGameModeModuleParameters
	{
		// ====================================================================== //
		#region Inspector-serialized fields
		[SerializeField]
		private AssetReferenceGameObject _leaderboardMenuAsset;
		#endregion

		// ====================================================================== //
		//
		// PUBLIC
		//
		// ====================================================================== //
		public AssetReferenceGameObject LeaderboardMenuAsset { get => _leaderboardMenuAsset; }
	}
}
