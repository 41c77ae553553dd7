namespace Drasario.CoreUI.LoadingScreen
{
    // Needs to be an class since the inspector list is unable to support an AssetReferenceT
    [System.Serializable]
    public class LoadingScreenGameModeOverride
    {
        /// <summary>
        /// Game mode that uses this override's loading screen.
        /// </summary>
        [UnityEngine.SerializeField]
        private Core.Game.ProjectSpecificGameMode _gameMode = Core.Game.ProjectSpecificGameMode.None;

        // Store the loading screen as an asset reference to avoid loading UI assets that will never be used if there is no override
        [UnityEngine.SerializeField]
        UnityEngine.AddressableAssets.AssetReference _loadingScreen;

        public Core.Game.ProjectSpecificGameMode GameMode => _gameMode;
        public UnityEngine.AddressableAssets.AssetReference LoadingScreen => _loadingScreen;
    }
}
