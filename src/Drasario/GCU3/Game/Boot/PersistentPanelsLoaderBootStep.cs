/*
 * Boot step that loads the persistent panels prefab through Addressables and instantiates it under
 * the transform given at construction. The asset reference comes from the
 * PersistentPanelsParameters asset fetched from DatabaseManager, and its GUID drives the
 * AddressableLoader.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Boot;
using Drasario.Core.FileSystem;
using UnityEngine;

namespace Drasario.GCU3.Game.Boot
{
    public sealed class PersistentPanelsLoaderBootStep : IBootStep
    {
        private AddressableLoader<GameObject> _adressableLoader;
        private Transform _parentTransform;
        
        public PersistentPanelsLoaderBootStep(in Transform parentTransform) : base("PersistentPanelsLoaderBootStep", false)
        {
            _parentTransform = parentTransform;
        }

        protected override async Task InternalProcess()
        {
            PersistentPanelsParameters persistentPanelsParameters = DatabaseManager.Instance.GetScriptableObject<PersistentPanelsParameters>();
            _adressableLoader = new AddressableLoader<GameObject>(persistentPanelsParameters.PersistentPanelsAssetRef.AssetGUID);
            // If loading cannot start, the error is logged and the step returns normally without
            // instantiating anything.
            if (!_adressableLoader.TryLoadAsset())
            {
                IDrasarioLogger.LogError<GCU3Tags.Booting>("Problem loading PersistentPanelsContainer", null);
                return;
            }
            await _adressableLoader.LoadingHandle.Task;
            MonoBehaviour.Instantiate(_adressableLoader.GetLoadedAsset(), _parentTransform);
            
            // Clears the stored parent once the instance exists; the loader stays in its field,
            // keeping the loading handle referenced.
            _parentTransform = null;
        }
    }
}
