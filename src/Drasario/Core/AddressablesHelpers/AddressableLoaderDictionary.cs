/*
 * Keys a set of AddressableLoader instances by TKey so they can be loaded and released as a group.
 * LoadAllAssets starts every loader and awaits the tasks of all valid handles together. Lookup and
 * release by asset address walk the entries one by one, because the dictionary is keyed by TKey
 * and not by address. ReleaseAsset disposes the first matching loader and can drop its entry,
 * while ReleaseAllAssets disposes every loader and empties the dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Core.AddressablesHelpers
{
    public class AddressableLoaderDictionary<TKey, TAsset> : Dictionary<TKey, AddressableLoader<TAsset>>, IAddressableLoadingDataCollection<TAsset> where TAsset : UnityEngine.Object
    {
        public AddressableLoaderDictionary(int capacity) : base(capacity)
        {}

        public void Add(TKey key, string assetId)
        {
            // Wraps the address in a new loader; like Dictionary.Add, this throws when the key is
            // already present.
            base.Add(key, new AddressableLoader<TAsset>(assetId));
        }

        [System.Obsolete("This relies on coroutines. Prefer using the async LoadAllAssets for better performances.")]
        public void StartToLoadAllAssets()
        {
            foreach (var pair in this)
            {
                // Starts the loads without waiting; pair this with WaitForAssetsLoadingFinished
                // inside a coroutine.
                pair.Value.TryLoadAsset();
            }
        }

        [System.Obsolete("This relies on coroutines. Prefer using the async LoadAllAssets for better performances.")]
        public IEnumerator WaitForAssetsLoadingFinished()
        {
           foreach (var pair in this)
            {
                var loadingData = pair.Value;
                // Yielding each handle makes the coroutine wait on them in enumeration order;
                // because all loads were started beforehand, they run side by side while it waits.
                yield return loadingData.LoadingHandle;
            }
        }

        public async Task LoadAllAssets()
        {
            List<Task> taskLoadingList = new List<Task>(this.Count);
            foreach (var pair in this)
            {
                var loadingData = pair.Value;
                // Loaders whose TryLoadAsset gives no valid handle are skipped, so an empty
                // dictionary completes at once.
                if (loadingData.TryLoadAsset())
                {
                    taskLoadingList.Add(loadingData.LoadingHandle.Task);
                }
            }
            // Loads that already finished contribute completed tasks, so calling this again after
            // a full load returns without new loading.
            await Task.WhenAll(taskLoadingList);
        }

        public TAsset GetLoadedAsset(string assetId)
        {
            // A null or empty address returns null without scanning the entries.
            if (string.IsNullOrEmpty(assetId))
            {
                return default;
            }

            // When several entries share an address, the first one enumerated is used.
            var loadingData = GetFirstLoadingData(assetId);
            if (loadingData != null)
            {
                return loadingData.GetLoadedAsset();
            }
            return default;
        }

        public bool ReleaseAsset(string assetId, bool remove)
        {
            var loadingData = GetFirstLoadingData(assetId);

            if (loadingData != null)
            {
                // Disposing drops the loader's subscribers and releases its handle; when remove is
                // false, the entry stays and can be loaded again through TryLoadAsset.
                loadingData.Dispose();
                if (remove)
                {
                    RemoveLoadingData(loadingData);
                }
                return true;
            }
            return false;
        }

        public void ReleaseAllAssets()
        {
            foreach (var pair in this)
            {
                var loadingData = pair.Value;
                loadingData.Dispose();
            }
            // Clear runs after the loop, because removing entries during foreach would invalidate
            // the enumerator.
            Clear();
        }

        public AddressableLoader<TAsset> GetFirstLoadingData(string assetId)
        {
            foreach (var pair in this)
            {
                var loadingData = pair.Value;
                if (loadingData.AssetAddress == assetId)
                {
                    return loadingData;
                }
            }

            return null;
        }

        public void RemoveLoadingData(AddressableLoader<TAsset> loadingData)
        {
            foreach (var pair in this)
            {
                if (pair.Value == loadingData)
                {
                    // Removing inside the foreach works only because break leaves the loop right
                    // away; only the first entry holding this loader is removed.
                    Remove(pair.Key);
                    break;
                }
            }
        }
    }

}
