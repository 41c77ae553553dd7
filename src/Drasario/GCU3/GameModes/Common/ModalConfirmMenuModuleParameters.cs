/*
 * Serialized parameters that give ModalConfirmMenuModule the addressable prefab of its menu; the
 * reference stays null until it is assigned in serialized data.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Common
{
	public class ModalConfirmMenuModuleParameters : IGameModeModuleParameters
	{
		#region Fields
		[SerializeField] private AssetReferenceGameObject _modalConfirmMenuModulePrefabAsset = null;
		#endregion Fields

		#region Properties
		public AssetReferenceGameObject ModalConfirmMenuModulePrefabAsset => _modalConfirmMenuModulePrefabAsset;
		#endregion Properties
	}
}
