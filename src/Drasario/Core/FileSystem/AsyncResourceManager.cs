/*
 * Customizes how the resource manager base class loads asset bundles and what it does after each
 * load. A bundle load goes through ObbManager when that is active. Otherwise bundles whose paths
 * begin with a configured prefix are read into memory, and all others fall back to the base file
 * loader. After every resource loads, subscribers to a static event are notified, and leaf
 * resources that are GameObjects have their CompressedMesh components decompressed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

using Drasario.Common;
using Drasario.Core.Graphics;

namespace Drasario.Core.FileSystem
{
    public class AsyncResourceManager : IAsyncResourceManager
    {
        /// <summary>
        /// Static, so one subscription hears resources loaded by every instance; it is raised
        /// before any mesh decompression.
        /// </summary>
        public static event Action<AsyncResource> PostLoadResourceEvent;

        [Tooltip("This will enforce usage of LoadFromMemoryAsync instead of LoadFromFileAsync. This may not be implemented on all devices.")]
        [SerializeField] List<string> _assetBundlesToLoadFromMemory = new List<string>();

        AsyncResourceManager()
        {

        }

        protected override void PostLoadResource(AsyncResource resource, bool isLeaf)
        {
            if (PostLoadResourceEvent != null)
                PostLoadResourceEvent(resource);

            if (isLeaf)
            {
                GameObject gameObject = resource.Asset as GameObject;
                if (gameObject != null)
                {
                    // Passing true includes inactive children, so disabled objects are
                    // decompressed too.
                    var compressedMeshComponents = gameObject.GetComponentsInChildren<CompressedMesh>(true);
                    foreach (CompressedMesh c in compressedMeshComponents)
                        c.Decompress();
                }
            }
        }

        protected override AssetBundleCreateRequest LoadAssetBundleFromFileAsync(AsyncResource resource, string bundleUrl)
        {
            // The OBB lookup key is the lowercased file path; a missing entry makes ObbManager log
            // an error and return null rather than falling through to the other loaders.
            if (ObbManager.Instance.IsActive)
                return ObbManager.Instance.GetAssetBundleAsync(resource.FilePath.ToLower());

            AssetBundleCreateRequest createRequest = null;

            // The short-circuit means the bundle file is read only when its path matches a
            // configured prefix.
            if (CanLoadFromMemory(resource.FilePath) && TryLoadFromMemory(bundleUrl, ref createRequest))
            {
                if (EnableLog)
                    Drasario.Common.Logger.Log(GetType().Name, "Load From memory : path = " + resource.FilePath + ", url = " + bundleUrl);

                return createRequest;
            }

            return base.LoadAssetBundleFromFileAsync(resource, bundleUrl);
        }

        protected override AssetBundle LoadAssetBundleFromFile(AsyncResource resource, string bundleUrl)
        {
            // The synchronous path has no in-memory branch: it uses either the OBB or the base
            // loader.
            if (ObbManager.Instance.IsActive)
                return ObbManager.Instance.GetAssetBundle(resource.FilePath.ToLower());

            return base.LoadAssetBundleFromFile(resource, bundleUrl);
        }

        bool CanLoadFromMemory(string filePath)
        {
            // Case-sensitive prefix test of the unmodified path against each lowercased entry; for
            // example entry "UI/Icons" becomes "ui/icons", which matches "ui/icons/atlas" but not
            // "UI/Icons/atlas".
            for (int i = 0; i < _assetBundlesToLoadFromMemory.Count; i++)
                if (filePath.StartsWith(_assetBundlesToLoadFromMemory[i].ToLower()))
                    return true;
            return false;
        }

        bool TryLoadFromMemory(string bundleUrl, ref AssetBundleCreateRequest createRequest)
        {
            // The whole bundle is read synchronously before the asynchronous load starts, and a
            // missing file makes ReadAllBytes throw.
            var fileContent = System.IO.File.ReadAllBytes(bundleUrl);
            createRequest = AssetBundle.LoadFromMemoryAsync(fileContent);
            return true;
        }

        //Get platform specific path to build folder
        public override string GetPlatformBundlesPath()
        {
            RuntimePlatform p = Application.platform;
            // Places the platform folder between PlatformsFolder and AssetBundlesPath; with
            // "Platforms", "Android" and "Bundles" the result is Platforms/Android/Bundles, joined
            // with the platform's separator.
            return Path.Combine(Path.Combine(PlatformsFolder, GetPlatformFolder(p)), AssetBundlesPath);
        }

        public override string GetResourceUrlPrefix()
        {
            return base.GetResourceUrlPrefix();
        }

        public override string GetResourceUrl(string resourceFilePath, bool useWWW)
        {
            return base.GetResourceUrl(resourceFilePath, useWWW);
        }

        public override string GetPlatformFolder(RuntimePlatform platform)
        {
            return base.GetPlatformFolder(platform);
        }
    }
}
