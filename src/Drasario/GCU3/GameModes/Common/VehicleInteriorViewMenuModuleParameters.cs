/*
 * Unlike the other parameter types here, this is a ScriptableObject asset; it only holds the
 * addressable prefab reference that VehicleInteriorViewMenuModule passes to its base.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class VehicleInteriorViewMenuModuleParameters : ScriptableObject
	{
		#region Fields
		[SerializeField] private AssetReferenceGameObject _vehicleInteriorViewMenuPrefabAsset                = null;
		#endregion Fields

		#region Properties
		public AssetReferenceGameObject VehicleInteriorViewMenuPrefabAsset                => _vehicleInteriorViewMenuPrefabAsset;
		#endregion Properties
	}
}
