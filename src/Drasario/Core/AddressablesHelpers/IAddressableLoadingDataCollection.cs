using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Core.AddressablesHelpers
{
    /// <summary>
    /// Interface used to store and load asset references.
    /// </summary>
    public interface IAddressableLoadingDataCollection<T> where T : UnityEngine.Object
    {
        /// <summary>Returns the loaded asset. Same as GetFirstLoadingData(assetUID)?.Asset</summary>
        T GetLoadedAsset(string assetId);
        /// <summary>Release the first instance of the provided asset uid.</summary>
        bool ReleaseAsset(string assetId, bool remove);
        /// <summary>Release all loaded assets.</summary>
        void ReleaseAllAssets();
        /// <summary>Remove a loading data.</summary>
        void RemoveLoadingData(AddressableLoader<T> loadingData);

        /// <summary>
        /// Start this with StartCoroutine to load all assets in parallel, or use
        /// WaitForAssetsLoadingFinished to wait for them.
        /// </summary>
        [Obsolete("This relies on coroutines. Prefer using the async LoadAllAssets for better performances.")]
        void StartToLoadAllAssets();    //you can start it with StartCoroutine if you want to laod all of the assets parallely, or call WaitForAssetsLoadingFinished to load it synchronously
        [Obsolete("This relies on coroutines. Prefer using the async LoadAllAssets for better performances.")]
        IEnumerator WaitForAssetsLoadingFinished();
        /// <summary>
        /// Async replacement for the two coroutine-based loaders above.
        /// </summary>
        Task LoadAllAssets();
        /// <summary>
        /// When several entries share an id, the first one is returned.
        /// </summary>
        AddressableLoader<T> GetFirstLoadingData(string assetId);
    }
}
