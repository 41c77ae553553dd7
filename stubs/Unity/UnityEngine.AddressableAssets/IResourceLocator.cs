// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator): not
// the package; the one locator here is the registry that code fills with Addressables.RegisterAsset/RegisterScene.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}
