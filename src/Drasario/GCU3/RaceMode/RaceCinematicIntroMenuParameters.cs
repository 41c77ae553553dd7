/*
 * Serialized parameters holding the addressable prefab reference for the race cinematic intro
 * menu, exposed read-only.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.RaceMode
{
	public sealed class RaceCinematicIntroMenuParameters : IGameModeModuleParameters
	{
		[SerializeField]
		private AssetReferenceGameObject _raceCinematicIntroMenuPrefabAsset = null;

		public AssetReferenceGameObject RaceCinematicIntroMenuPrefabAsset
		{
			get
			{
				return _raceCinematicIntroMenuPrefabAsset;
			}
		}
	}
}
