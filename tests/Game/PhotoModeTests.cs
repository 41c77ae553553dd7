using Drasario.Game.PhotoMode;
using Drasario.GCU3.Racing.Catalogs;
using Drasario.Player;
using Drasario.Racing.Catalogs;
using Drasario.Racing.PhotoMode;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Drasario.Tests.Game
{
    /// <summary>
    /// Photo mode's UI modules: their prefabs load on a later frame than the module is made.
    /// </summary>
    [Collection("Engine")]
    public class PhotoModeTests
    {
        /// <summary>
        /// A module disposed before its load completes must not throw when the load later lands,
        /// and must keep no manager.
        /// </summary>
        [Fact]
        public void UIModuleDisposedBeforeItsPrefabLoadsBuildsNoUI()
        {
            Engine.Reset();
            var prefab = new GameObject("PhotoModeUI");
            prefab.SetActive(false);
            prefab.AddComponent<PhotoModeUIManager>();
            Addressables.RegisterAsset("photo-mode-ui", prefab);
            var photoModeObject = new GameObject("PhotoMode");
            photoModeObject.SetActive(false);
            var photoMode = photoModeObject.AddComponent<PhotoMode>();

            // Exceptions raised on later frames surface only through the log, so they are
            // collected here rather than caught.
            var errors = new System.Collections.Generic.List<string>();
            Application.LogCallback onLog = (condition, stackTrace, type) => { if (type == LogType.Exception) errors.Add(condition); };
            Application.logMessageReceived += onLog;

            var module = new PhotoModeUIModule(photoMode, new AssetReference("photo-mode-ui"));
            module.Dispose();
            // Three frames give the pending load time to complete after the disposal.
            Engine.RunFrames(3);
            // Unhooking before the asserts keeps this handler off the static event for later
            // tests, even if an assert fails.
            Application.logMessageReceived -= onLog;

            Assert.Empty(errors);
            Assert.Null(module.PhotoModeUIManager);
        }

        [Fact]
        public void VehicleMenuShownAsItsPrefabIsInstantiatedStaysShown()
        {
            Engine.Reset();
            // The child panel is what the second assert checks is still active after
            // instantiation.
            var prefab = Engine.CreatePrefab("PhotoModeUIVehicle", root =>
            {
                root.AddComponent<PhotoModeUIVehicleManager>();
                Engine.CreatePrefab("Panel").transform.SetParent(root.transform);
            });
            Addressables.RegisterAsset("photo-mode-ui-vehicle", prefab);
            var photoModeObject = new GameObject("PhotoMode");
            photoModeObject.SetActive(false);

            var module = new PhotoModeUIVehicleModule(photoModeObject.AddComponent<PhotoMode>(), new AssetReference("photo-mode-ui-vehicle"));
            Engine.RunFrames(3);

            Assert.True(module.PhotoModeUIVehicleManager.Enabled);
            Assert.True(module.PhotoModeUIVehicleManager.transform.GetChild(0).gameObject.activeSelf);
        }

        [Fact]
        public void PaintItemShowsItsPaintsColor()
        {
            Engine.Reset();
            // SceneFile.Set fills each field named in the pairs, here a blue base color.
            var settings = SceneFile.Set(new GCU3VehiclePaintSettings(), ("_baseColor", Color.blue));
            var palette = new VehiclePaintPalette();
            // Nests the blue settings in a description inside a zoned paint, the path from palette
            // to color.
            palette.ZonedPaints.Add(SceneFile.Set(new VehicleZonedPaint(), ("_paintDescription", SceneFile.Set(new VehiclePaintsDescription(), ("_paintSettings", settings)))));
            var image = new GameObject("Swatch").AddComponent<Image>();
            var item = SceneFile.Set(new GameObject("PaintItem").AddComponent<PhotoModeCustomizationUIPaintItem>(), ("_coloredImage", image));

            item.Display(palette);

            Assert.Equal(Color.blue, image.color);
        }
    }
}
