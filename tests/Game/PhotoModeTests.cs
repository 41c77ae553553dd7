/*
 * Checks that a photo mode UI module disposed in the same frame it is made, before its addressable
 * prefab has loaded, logs no exception in the frames after and leaves its UI manager null.
 */
using Drasario.Game.PhotoMode;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Game
{
    /// <summary>
    /// Photo mode's UI module: its prefab loads on a later frame than the module is made.
    /// </summary>
    [Collection("Engine")]
    public class PhotoModeTests
    {
        [Fact]
        public void UIModuleDisposedBeforeItsPrefabLoadsBuildsNoUI()
        {
            Engine.Reset();
            var prefab = new GameObject("PhotoModeUI");
            prefab.SetActive(false);
            prefab.AddComponent<PhotoModeUIManager>();
            // The prefab is registered under the same key that the module's asset reference names
            // below, so the module's load resolves to this object.
            Addressables.RegisterAsset("photo-mode-ui", prefab);
            var photoModeObject = new GameObject("PhotoMode");
            photoModeObject.SetActive(false);
            var photoMode = photoModeObject.AddComponent<PhotoMode>();

            var errors = new System.Collections.Generic.List<string>();
            Application.LogCallback onLog = (condition, stackTrace, type) => { if (type == LogType.Exception) errors.Add(condition); };
            Application.logMessageReceived += onLog;

            var module = new PhotoModeUIModule(photoMode, new AssetReference("photo-mode-ui"));
            module.Dispose();
            // Three frames give the prefab's load, which finishes on a later frame than the module
            // is made, time to complete after the disposal.
            Engine.RunFrames(3);
            Application.logMessageReceived -= onLog;

            Assert.Empty(errors);
            Assert.Null(module.PhotoModeUIManager);
        }
    }
}
