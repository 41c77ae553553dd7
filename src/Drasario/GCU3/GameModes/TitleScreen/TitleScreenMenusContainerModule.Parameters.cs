/*
 * Inspector-set parameters for the title screen module: an addressable reference to the menus
 * container prefab and a list of addressable background prefabs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.UI;
using Drasario.GCU3.Save;

#pragma warning disable IDE0079
#pragma warning disable IDE0130
namespace Drasario.GCU3.GameModes.TitleScreen
#pragma warning restore IDE0130
{
	// ====================================================================== //
	public sealed class TitleScreenMenusContainerModuleParameters : IGameModeModuleParameters
	{
		// ====================================================================== //
		#region Inspector-serialized fields
		[SerializeField]
		private AssetReferenceGameObject _titleScreenMenusContainerPrefabAsset;
		/// <summary>
		/// This class does not make the random pick; the module receives one background reference
		/// through its constructor.
		/// </summary>
		[Tooltip("One background will be chosen randomly each time the title is shown")]
		[SerializeField]
		private List<AssetReferenceGameObject> _titleScreenMenuBackgrounds = new List<AssetReferenceGameObject>();
		#endregion

		// ====================================================================== //
		//
		// PUBLIC
		//
		// ====================================================================== //
		#region Properties
		public AssetReferenceGameObject TitleScreenMenusContainerPrefabAsset { get => _titleScreenMenusContainerPrefabAsset; }
		/// <summary>
		/// Read-only view over the same serialized list, not a copy.
		/// </summary>
		public IReadOnlyList<AssetReferenceGameObject> TitleScreenMenuBackgrounds { get => _titleScreenMenuBackgrounds; }
		#endregion
	}
}
