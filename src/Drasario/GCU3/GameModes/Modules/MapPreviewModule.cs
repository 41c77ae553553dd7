/*
 * Spawns the MapPreview prefab from the parameters' asset reference and hides it as soon as it
 * loads.
 */
using Drasario.Core.Game;
using GCU3Tags = Drasario.GCU3.GCU3Tags;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class MapPreviewModule : IGameModePrefabSpawnerModule<MapPreview>
    {
        public MapPreviewModule(IGameMode gameMode, MapPreviewModuleParameters parameters, bool preload)
            : base(gameMode, parameters.MapPreviewPrefabAsset, preload)
        {
        }

        protected override void OnPrefabLoaded(
            UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.GameObject> loadingOperationHandle, bool autoInstantiate)
        {
            base.OnPrefabLoaded(loadingOperationHandle, autoInstantiate);
            // The null-conditional covers a load with no instance. Hiding also clears any active
            // country until Show is called.
            PrefabInstance?.Hide();
        }
    }
}
