/*
 * Serialized options for the options menu module: the addressable prefab of the menus container,
 * plus flags that OptionsMenusContainerModule copies when it is constructed. UsePauseMenuFirst
 * picks which menu comes first, and the pause and button flags are applied to that menu. Every
 * flag is false by default.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class OptionsMenuModuleParameters : IGameModeModuleParameters
	{
		#region Fields
		[SerializeField] private AssetReferenceGameObject _optionsMenuPrefabAsset        = null;
		/// <summary>
		/// True makes the pause menu the first level and leaves the options menu unable to close
		/// with Start.
		/// </summary>
		[SerializeField] private bool                                             _usePauseMenuFirst                 = false;
		[SerializeField] private bool                                             _pauseGameAtShow                   = false;
		[SerializeField] private bool                                             _showRaceButtons                   = false;
		[SerializeField] private bool                                             _showReturnToPerformanceShopButton = false;
		[SerializeField] private bool                                             _showReturnToTitleScreenButton     = false;
		#endregion Fields

		#region Properties
		public AssetReferenceGameObject OptionsMenuPrefabAsset => _optionsMenuPrefabAsset;
		
		public bool UsePauseMenuFirst => _usePauseMenuFirst;
		public bool PauseGameAtShow => _pauseGameAtShow;
		public bool ShowRaceButtons => _showRaceButtons;
		
		public bool ShowReturnToTitleScreenButton => _showReturnToTitleScreenButton;

		public bool ShowReturnToPerformanceShopButton => _showReturnToPerformanceShopButton;
		#endregion Properties
	}
}
