/*
 * Checks whether an Addressables key resolves to any resource location, and finds the primary key
 * that a key maps to. The synchronous check reads the resource locators that are already loaded,
 * so Addressables must be initialized first. The async methods ask Addressables to load resource
 * locations, await the handle's Task, and use only the first location returned.
 * TryFormatAssetReference rewrites that first primary key by string replacement and wraps it in a
 * new AddressableReference.
 */
using System.Threading.Tasks;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Drasario.Core.Catalogs;

namespace Drasario.Core.AddressablesHelpers
{
    public static class AddressablesHelper
    {
        public static bool IsAddressableKeyValid(string address)
        {
            var locators = Addressables.ResourceLocators;
            // MoveNext returning false means no locator is registered yet; this is logged and
            // reported as false rather than as an unknown key.
            if ((locators == null) || (!locators.GetEnumerator().MoveNext()))
            {
                Common.Logger.LogError(typeof(AddressablesHelper).ToString(), $"You must make sure that the Addressables are initialized before calling this method");
                return false;
            }

            bool foundAddressable = false;
            // The loop breaks after the first locator, so only that one is asked; a key known only
            // to a later locator gives false.
            foreach (var resourceLocator in Addressables.ResourceLocators)
            {
                foundAddressable = LocateAddressable(address, resourceLocator);
                break;
            }

            return foundAddressable;
        }

        public static bool LocateAddressable(string address, UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator resourcesLocator)
        {

            // The found locations are discarded; only whether Locate finds any match for the key
            // matters.
            if (resourcesLocator.Locate(address, typeof(System.Object), out var locations))
            {
                return true;
            }

            return false;
        }

        public static async Task<bool> IsAddressableKeyValidAsync(string address)
        {
            var handle = Addressables.LoadResourceLocationsAsync(address, typeof(System.Object));

            await handle.Task;

            // A null or empty location list counts as an invalid key.
            return (handle.Result != null) && (handle.Result.Count > 0);
        }

        public static async Task<(bool, IKeyEvaluator)> TryFormatAssetReference(IKeyEvaluator inputKeyEvaluator, string findString, string replaceString)
        {
            var handle = Addressables.LoadResourceLocationsAsync(inputKeyEvaluator.RuntimeKey, null);

            await handle.Task;

            if (handle.Result != null)
            {
                foreach (var resourceLocation in handle.Result)
                {
                    // Example: primary key "Cars/Red_HD" with find "_HD" and replace "_SD" becomes
                    // "Cars/Red_SD"; string.Replace throws on a null or empty findString.
                    string primaryKey = resourceLocation.PrimaryKey.Replace(findString, replaceString);
                    return (true, new AddressableReference(primaryKey, null));
                }
            }

            // Failure returns AddressableReference.Default rather than null.
            return (false, AddressableReference.Default);
        }

        public static async Task<string> TryFindAssetReferenceAddress(IKeyEvaluator inputKeyEvaluator)
        {
            var handle = Addressables.LoadResourceLocationsAsync(inputKeyEvaluator.RuntimeKey, null);

            await handle.Task;

            if (handle.Result != null)
            {
                foreach (var resourceLocation in handle.Result)
                {
                    return resourceLocation.PrimaryKey;
                }
            }

            // An empty string signals that the key matched no location.
            return string.Empty;
        }

        public static async Task<string> TryFindAssetReferenceAddress(string key)
        {
            var handle = Addressables.LoadResourceLocationsAsync(key, null);

            await handle.Task;

            if (handle.Result != null)
            {
                foreach (var resourceLocation in handle.Result)
                {
                    return resourceLocation.PrimaryKey;
                }
            }

            return string.Empty;
        }

        public static async Task<string> TryFindAssetReferenceAddress(IKeyEvaluator inputKeyEvaluator, string label)
        {
            AsyncOperationHandle<System.Collections.Generic.IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation>> handle;

            // With a label, Intersection mode keeps only locations matching both the key and the
            // label; a null or empty label falls back to the key alone.
            if (!string.IsNullOrEmpty(label))
            {
                var keys = new System.Collections.Generic.List<object>
                {
                    inputKeyEvaluator.RuntimeKey,
                    label,
                };

                handle = Addressables.LoadResourceLocationsAsync(keys, Addressables.MergeMode.Intersection);
            }
            else
            {
                handle = Addressables.LoadResourceLocationsAsync(inputKeyEvaluator.RuntimeKey, null);
            }

            await handle.Task;

            if (handle.Result != null)
            {
                foreach (var resourceLocation in handle.Result)
                {
                    return resourceLocation.PrimaryKey;
                }
            }

            return string.Empty;
        }
    }
}
