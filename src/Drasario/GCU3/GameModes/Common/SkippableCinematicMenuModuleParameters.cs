/*
 * Serialized parameters holding the addressable prefab that SkippableCinematicMenuModule uses; the
 * field keeps its default, null, until it is assigned.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Common
{
	public class SkippableCinematicMenuModuleParameters : IGameModeModuleParameters
	{
		[SerializeField] private AssetReferenceGameObject _skippableCinematicMenuModulePrefabAsset = default;

		public AssetReferenceGameObject SkippableCinematicMenuModulePrefabAsset => _skippableCinematicMenuModulePrefabAsset;
	}
}
