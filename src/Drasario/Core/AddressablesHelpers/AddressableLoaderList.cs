/*
 * Keeps AddressableLoader instances in list order so they can be loaded and released as a group.
 * LoadAllAssets starts every loader and awaits the tasks of all valid handles with Task.WhenAll,
 * while the coroutine pair starts loads and then yields each handle in turn. Lookups by address
 * scan from the front and return the first match. ReleaseAsset disposes that loader and can remove
 * it, while ReleaseAllAssets disposes every loader and clears the list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Core.AddressablesHelpers
{
    /// <summary>
    /// List of asset <see cref="AddressableLoader{T}"/>, providing methods to handle the grouped loading and unloading.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class AddressableLoaderList<T> : List<AddressableLoader<T>>, IAddressableLoadingDataCollection<T> where T : UnityEngine.Object
    {
        public AddressableLoaderList(int capacity) : base(capacity)
        {}

        public void AddLoadingData(string assetId)
        {
            // Duplicate addresses are allowed; lookups by address return the earliest one in the
            // list.
            base.Add(new AddressableLoader<T>(assetId));
        }

        [System.Obsolete("This relies on coroutines. Prefer using the async LoadAllAssets for better performances.")]
        public void StartToLoadAllAssets()
        {
            var assetsCount = this.Count;
            // Count is read once before the loop, so the list must not change while the loop runs.
            for (int i = 0; i < assetsCount; i++)
            {
                var item = this[i];
                item.TryLoadAsset();
            }
        }

        [System.Obsolete("This relies on coroutines. Prefer using the async LoadAllAssets for better performances.")]
        public IEnumerator WaitForAssetsLoadingFinished()
        {
            var assetsCount = this.Count;
            for (int i = 0; i < assetsCount; i++)
            {
                var item = this[i];
                // Each handle is yielded in list order; because the loads were started beforehand,
                // they progress together while the coroutine waits.
                yield return item.LoadingHandle;
            }
        }

        public async Task LoadAllAssets()
        {
            var elementsCount = this.Count;
            List<Task> taskLoadingList = new List<Task>(elementsCount);
            for (int i = 0; i < elementsCount; i++)
            {
                var loadingData = this[i];
                // Only loaders that end up with a valid handle add a task, so an empty list
                // completes immediately.
                if (loadingData.TryLoadAsset())
                {
                    taskLoadingList.Add(loadingData.LoadingHandle.Task);
                }
            }
            // Loads that already finished contribute completed tasks, so a second call after a
            // full load returns without reloading.
            await Task.WhenAll(taskLoadingList);
        }

        public T GetLoadedAsset(string assetId) 
        {
            // A null or empty address returns null before any scan.
            if(string.IsNullOrEmpty(assetId))
            {
                return default; 
            }

            var loadingData = GetFirstLoadingData(assetId);
            if(loadingData != null)
            {
                // Yields null until that loader's load has succeeded.
                return loadingData.GetLoadedAsset();
            }
            return default;
        }

        public bool ReleaseAsset(string assetId, bool remove)
        {
            var loadingData = GetFirstLoadingData(assetId);

            if (loadingData != null)
            {
                // Disposing drops subscribers and releases the handle; with remove false, the
                // loader stays in the list and can be loaded again.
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
            var elementsCount = this.Count;
            for (int i = 0; i < elementsCount; i++)
            {
                var loadingData = this[i];
                // Every loader is disposed before Clear, so no handle stays held once its loader
                // leaves the list.
                loadingData.Dispose();
            }
            Clear();
        }

        public AddressableLoader<T> GetFirstLoadingData(string assetId)
        {
            var elementsCount = this.Count;
            for (int i = 0; i < elementsCount; i++)
            {
                var loadingData = this[i];
                // Plain string equality, so an address must match exactly, case included.
                if (loadingData.AssetAddress == assetId)
                {
                    return loadingData;
                }
            }
            return null;
        }

        public void RemoveLoadingData(AddressableLoader<T> loadingData) 
        {
            // List.Remove compares loaders by reference, since the loader class has no Equals
            // override, and removes only the first occurrence.
            base.Remove(loadingData);
        }
    }

}
