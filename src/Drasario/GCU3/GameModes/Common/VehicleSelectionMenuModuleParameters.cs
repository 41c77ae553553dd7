/*
 * Serialized parameters holding the addressable prefab for VehicleSelectionMenuModule; the
 * reference stays null until it is assigned in serialized data.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Common
{
	public class VehicleSelectionMenuModuleParameters : IGameModeModuleParameters
	{
		#region Fields
		[SerializeField] private AssetReferenceGameObject _vehicleSelectionMenuPrefabAsset = null;
		#endregion Fields

		#region Properties
		public AssetReferenceGameObject VehicleSelectionMenuPrefabAsset => _vehicleSelectionMenuPrefabAsset;
		#endregion Properties
	}
}
