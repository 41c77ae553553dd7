/*
 * Serialized parameters holding the addressable prefab reference that
 * RaceSelectionMenusContainerModule passes to its base; the reference stays null until it is
 * assigned.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Common
{
	public class RaceSelectionMenusContainerModuleParameters : IGameModeModuleParameters
	{
		#region Fields
		[SerializeField] private AssetReferenceGameObject _raceSelectionMenusContainerPrefabAsset = null;
		#endregion Fields

		#region Properties
		public AssetReferenceGameObject RaceSelectionMenusContainerPrefabAsset => _raceSelectionMenusContainerPrefabAsset;
		#endregion Properties
	}
}
