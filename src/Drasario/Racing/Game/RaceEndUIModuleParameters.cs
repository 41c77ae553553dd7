/*
 * Serialized module parameters holding the addressable asset reference for the end-of-race UI,
 * exposed read-only.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;



namespace Drasario.Racing.Game
{
	public class RaceEndUIModuleParameters : IGameModeModuleParameters
	{
		public AssetReference EndRaceUI => _endRaceUI;

		[SerializeField] 
		private AssetReference _endRaceUI;
	}
}
