/*
 * Loads popup prefabs through Addressables, then instantiates them on request and awaits their
 * result. TryPreloadAssets fills the prefab list once, awaiting each asset reference in turn, and
 * Awake starts it when the preload flag is set. RequestPopup reads that list, picks the first
 * prefab of the requested type, parents the instance to the manager or the anchor, tracks it as
 * running while Show is awaited, then removes and disposes it. PopupCount exposes the running
 * count, which ContextualizedPopup uses for canvas ordering.
 */
using Drasario.Common;
using Drasario.Core;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI.Popup
{
    public class PopupManager : IGenericManager<PopupManager>
    {
        [SerializeField]
        private Transform _anchor;
        [SerializeField]
        private List<AssetReferenceGameObject> _prefabAssetReferencesList = new List<AssetReferenceGameObject>();
        private List<IPopup> _runingPopupList = new List<IPopup>();
        private List<IPopup> _prefabAssetsList = null;

        [SerializeField]
        bool _preloadPrefabsAtAwake = false;

        public int PopupCount { get => _runingPopupList.Count; }
        protected override void Awake()
        {
            base.Awake();

            // The discard starts loading without awaiting it, so Awake returns before the prefabs
            // are ready and any exception from the task is not observed here.
            if(_preloadPrefabsAtAwake)
                _ = TryPreloadAssets();

        }

        /// <returns> Return true if loading has been done. Return false if it has previously been loaded. </returns>
        public async Task<bool> TryPreloadAssets()
        {
            // The list is created before the first await, so a second call made during loading
            // returns false although loading may still be in progress.
            if(_prefabAssetsList != null)
            {
                return false;
            }

            _prefabAssetsList = new List<IPopup>();
            foreach (AssetReferenceGameObject assetReference in _prefabAssetReferencesList)
            {
                //Load request with addressables
                Core.AddressablesHelpers.AddressableLoader<GameObject> _adressableLoader = new Core.AddressablesHelpers.AddressableLoader<GameObject>(assetReference);
                _adressableLoader.TryLoadAsset();
                // Assets are awaited one after another, so total loading time is the sum of the
                // individual loads.
                await _adressableLoader.LoadingHandle.Task;
                // A loaded GameObject without an IPopup adds null to the list, which never matches
                // a requested type later.
                var prefabAsset = _adressableLoader.LoadingHandle.Result.GetComponent<IPopup>();
                _prefabAssetsList.Add(prefabAsset);
            }

            return true;
        }

        protected override void OnDestroy()
        {
            if(_runingPopupList != null)
            { 
                _runingPopupList.Clear(); 
            } 
            
            if(_prefabAssetsList != null)
            { 
                _prefabAssetsList.Clear(); 
            }
            
            base.OnDestroy();
        }

        public async Task<PopupResult> RequestPopup<t_popup>(IPopupParameters parameters = null, CancellationToken cancellationToken = default, bool hasOwnCanvas = false) where t_popup : IPopup
        {
            t_popup popup = default;
            // Throws if TryPreloadAssets has never run, since the list stays null until then;
            // during loading, only prefabs already loaded can match.
            foreach (var prefab in _prefabAssetsList)
            {
                popup = prefab as t_popup;
                if (popup != null)
                {
                    break;
                }
            }
            if (popup == null)
            {
                Logger.LogError(GetType().Name, $"No prefab for the popup of type {typeof(t_popup)} was found.");
                return PopupResult.Error;
            }
            //Let the popup instantiate in itself 
            var anchor = hasOwnCanvas ? transform : _anchor;
            // With hasOwnCanvas the popup goes under the manager's own transform instead of the
            // anchor.
            var newPopup = Instantiate(popup, anchor);

            newPopup.Init(parameters);
            _runingPopupList.Add(newPopup);
            var result = await newPopup.Show(cancellationToken);
            // The popup may already be gone from the list if OnDestroy cleared it during the wait;
            // in that case it is only logged before disposal.
            if (!_runingPopupList.Contains(newPopup))
            {
                Logger.LogError(GetType().Name, $"No prefab for the popup of type {typeof(t_popup)} was found.");
            }
            else
            {
                _runingPopupList.Remove(newPopup);
            }

            // Dispose destroys the popup's GameObject, which for a ContextualizedPopup also runs
            // OnDestroy and drops any remaining menu context.
            newPopup.Dispose();

            return result;
        }

        public async Task<PopupResult> ShowSystemPopup(SystemPopupLevel level, int code, string message, CancellationToken cancellationToken = default)
        {
            var parameters = new SystemPopupParameters
            {
                _level = level,
                _code = code,
                _message = message
            };

            // System popups always use the shared anchor, since hasOwnCanvas keeps its default of
            // false.
            return await RequestPopup<SystemPopup>(parameters, cancellationToken);
        }
    }
}
