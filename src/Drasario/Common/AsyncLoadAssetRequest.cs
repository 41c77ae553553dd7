using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Yield instruction that loads assets of type T from a resource's AssetBundle: the asset
    /// named assetName, or every asset of type T when the name is null. It waits until the
    /// bundle request is done.
    /// </summary>
    public class AsyncLoadAssetRequest<T> : CustomYieldInstruction where T : UnityEngine.Object
    {
        private readonly AssetBundleRequest _request;

        public AsyncLoadAssetRequest( AsyncResource resource, string assetName )
        {
            // The resource's bundle must be loaded; a missing bundle throws here, as loading
            // straight from AssetBundle does.
            _request = assetName == null
                ? resource.AssetBundle.LoadAllAssetsAsync<T>()
                : resource.AssetBundle.LoadAssetAsync<T>( assetName );
        }

        public override bool keepWaiting { get { return !_request.isDone; } }

        public T Asset { get { return _request.asset as T; } }
    }
}
