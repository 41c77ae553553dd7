// The assets the boot steps load, as the project holds them: the splashes canvas prefab and its video
// clips (blank placeholders), and the persistent panels prefab (the UI managers that stay for the whole
// game), each registered with Addressables under the GUID of its path.
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Video;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    /// <summary>
    /// Builds the assets the boot needs and returns the objects and field lists that RootScene
    /// passes to the boot sequence, the database manager and the loading screen manager. Every
    /// prefab kept at a project path is referenced through Guid of that same path, so a path string
    /// and its GUID must stay paired.
    /// </summary>
    public static class BootAssets
    {
        public const string PersistentPanelsPath = "Assets/GCU3/Prefabs/UI/PersistentPanels.prefab";
        /// <summary>
        /// SplashesParameters registers a blank clip under the GUID of each of these paths and
        /// lists the clips in this order.
        /// </summary>
        private static readonly string[] SplashVideos = { "Assets/GCU3/Videos/Splash_Publisher.mp4", "Assets/GCU3/Videos/Splash_Studio.mp4" };

        /// <summary>The splashes step's parameters: the canvas prefab and its two videos.</summary>
        public static ScriptableObject SplashesParameters()
        {
            // There is one entry per splash path, so adding a path here adds both its registered
            // clip and its entry in the list.
            var videos = new object[SplashVideos.Length];
            for (int i = 0; i < SplashVideos.Length; i++)
            {
                // Registering comes before the entry is made, so the GUID the list holds names an
                // asset Addressables already has. Each blank clip takes its path as its name.
                Addressables.RegisterAsset(Guid(SplashVideos[i]), new VideoClip { name = SplashVideos[i] });
                videos[i] = F(("VideoAsset", Guid(SplashVideos[i])));
            }
            // The canvas goes into the parameters as the object itself, not by GUID. The
            // VideoPlayer sits on a child named Video, and the UIVideoPlayer beside it holds that
            // player. The sequence canvas receives the UIVideoPlayer, not the raw VideoPlayer,
            // along with a RawImage and an Image, each on a child of its own.
            GameObject canvas = Engine_Prefab("SplashScreenSequenceCanvas", root =>
            {
                Component videoPlayer = Add(Obj("Video", root.transform, true), "UnityEngine.Video.VideoPlayer");
                Component uiVideoPlayer = Add(videoPlayer.gameObject, "Drasario.CoreUI.UIVideoPlayer", ("_videoPlayer", videoPlayer));
                Add(root, "UnityEngine.Canvas");
                Add(root, "Drasario.Game.Boot.SplashScreenSequenceCanvas",
                    ("_videoPlayer", uiVideoPlayer),
                    ("_videoImage", Add(Obj("VideoImage", root.transform, true), "UnityEngine.UI.RawImage")),
                    ("_image", Add(Obj("Image", root.transform, true), "UnityEngine.UI.Image")));
            });
            return Asset("Drasario.Game.Boot.SplashesStepParameters",
                ("_splashScreenSequenceCanvas", canvas),
                ("_splashVideoList", videos));
        }

        /// <summary>The persistent panels parameters, and the prefab they reference.</summary>
        public static ScriptableObject PersistentPanelsParameters()
        {
            // The prefab is built at its path first. The parameters returned at the end point to
            // it only by the GUID of PersistentPanelsPath, so both uses must keep the same path.
            Prefab(PersistentPanelsPath, root =>
            {
                Add(root, "UnityEngine.Canvas");
                GameObject fade = Obj("FadeManager", root.transform, true);
                // The fade manager's fader is a nested field set. Its fading group is a
                // CanvasGroup on the FadeManager object itself.
                Add(fade, "Drasario.GCU3.UI.GCU3FadeManager", ("_fader", F(("_fadingGroup", Add(fade, "UnityEngine.CanvasGroup")))));
                Add(Obj("CommonMenusManager", root.transform, true), "Drasario.GCU3.UI.CommonMenusManager", CommonMenus());
                GameObject popups = Obj("PopupManager", root.transform, true);
                // Popup prefabs are preloaded on Awake. The anchor is the transform of a child
                // named Anchor under PopupManager. The list holds one GUID per entry of
                // PopupPrefabs, built by Popups before this component is added.
                Add(popups, "Drasario.CoreUI.Popup.PopupManager", ("_preloadPrefabsAtAwake", true), ("_anchor", Obj("Anchor", popups.transform, true).transform), ("_prefabAssetReferencesList", Popups()));
                GameObject waiter = Obj("WaiterMenu", root.transform, true);
                // There are five waiter panels, each a child of WaiterMenu named by its field
                // minus the six-letter prefix "_panel", so "_panelTopLeft" gives "TopLeft". The
                // panels array and the names array must keep the same length.
                var panels = new (string, object)[5];
                string[] names = { "_panelCenter", "_panelBottomLeft", "_panelBottomRight", "_panelTopLeft", "_panelTopRight" };
                for (int i = 0; i < names.Length; i++) panels[i] = (names[i], Obj(names[i].Substring(6), waiter.transform, true));
                // The SimpleWaiterMenu holding the five panels is added while the arguments are
                // evaluated, before the WaiterManager that receives it.
                Add(Obj("WaiterManager", root.transform, true), "Drasario.CoreUI.WaiterManager",
                    ("_waiterMenu", Add(waiter, "Drasario.CoreUI.SimpleWaiterMenu", panels)));
            }, true);
            return Asset("Drasario.GCU3.Game.Boot.PersistentPanelsParameters", ("_persistentPanelsAssetRef", Guid(PersistentPanelsPath)));
        }

        /// <summary>The menus the common menus manager loads when asked, each a prefab holding its menu.</summary>
        private static readonly (string field, string menu)[] CommonMenuPrefabs =
        {
            ("_notificationDialogueMenuPrefabAsset", "Drasario.GCU3.UI.NotificationDialogueMenu"),
            ("_fullscreenDialogMenuPrefabAsset", "Drasario.GCU3.UI.FullscreenDialogueMenu"),
            ("_blackFadeMenuPrefabAsset", "Drasario.GCU3.UI.BlackFadeMenu"),
            ("_assistanceWizardMenuPrefabAsset", "Drasario.GCU3.UI.AssistanceWizardMenu"),
            ("_instructionsMenuPrefabAsset", "Drasario.GCU3.UI.InstructionsMenu"),
            ("_creditsMenuPlayerPrefabAsset", "Drasario.GCU3.Game.Credits.CreditsMenu"),
            ("_cguMenuPrefabAsset", "Drasario.GCU3.UI.CGUMenu"),
            ("_graphicsModeSelectionMenuPrefabAsset", "Drasario.GCU3.UI.GraphicsModeSelectionMenu"),
        };

        /// <summary>The popups the popup manager shows: a menu holding the popup and its parts.</summary>
        private static readonly string[] PopupPrefabs = { "Drasario.CoreUI.Popup.SystemPopup", "Drasario.GCU3.Inputs.MissingDevicePopup" };

        private static object[] Popups()
        {
            var references = new object[PopupPrefabs.Length];
            for (int i = 0; i < references.Length; i++)
            {
                // The type is copied into a local on each pass so the build lambda sees this
                // pass's popup, not a shared loop index. The part after the last dot names the
                // prefab: a type ending in ".SystemPopup" gives Popups/SystemPopup.prefab.
                string popup = PopupPrefabs[i];
                string path = "Assets/GCU3/Prefabs/UI/Popups/" + popup.Substring(popup.LastIndexOf('.') + 1) + ".prefab";
                Prefab(path, root =>
                {
                    Add(root, "UnityEngine.Canvas");
                    // Each popup root gets a canvas and an IMenu set to Hide on enable, then the
                    // popup's own component with a fresh ContextualizedPopupParameters asset.
                    Add(root, "Drasario.Core.UI.IMenu", ("_defaultBehaviourOnEnable", "Hide"));
                    AddWired(root, popup, 3, ("_parameters", Asset("Drasario.CoreUI.Popup.ContextualizedPopupParameters")));
                }, true);
                // The returned array holds the GUIDs in PopupPrefabs order.
                references[i] = Guid(path);
            }
            return references;
        }

        private static (string, object)[] CommonMenus()
        {
            var fields = new (string, object)[CommonMenuPrefabs.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                // As in Popups, the menu type is copied per pass for the lambda, and its last
                // segment names the prefab under Menus. For example, "...Credits.CreditsMenu"
                // gives Menus/CreditsMenu.prefab.
                string menu = CommonMenuPrefabs[i].menu;
                string path = "Assets/GCU3/Prefabs/UI/Menus/" + menu.Substring(menu.LastIndexOf('.') + 1) + ".prefab";
                Prefab(path, root =>
                {
                    // The credits menu is built wholly by Menus.Credits.Build and gets no canvas
                    // here. Every other menu gets a canvas first. OnBoarding.Build claims the
                    // menus it returns true for, and any menu it does not claim falls through to
                    // TitleScreen.HiddenMenu.
                    if (menu == "Drasario.GCU3.Game.Credits.CreditsMenu") { Menus.Credits.Build(root); return; }
                    Add(root, "UnityEngine.Canvas");
                    if (Menus.OnBoarding.Build(root, menu)) return;
                    TitleScreen.HiddenMenu(root, menu);
                }, true);
                // Each manager field is paired with the GUID of the prefab just built for it, in
                // CommonMenuPrefabs order.
                fields[i] = (CommonMenuPrefabs[i].field, Guid(path));
            }
            return fields;
        }

        /// <summary>The loading screen manager's settings: the boot's own loading screen when the game starts
        /// (from no game mode), the default one for every other change.</summary>
        public static (string, object)[] LoadingScreens()
        {
            const string boot = "Assets/GCU3/Prefabs/UI/LoadingScreens/BootLoadingScreen.prefab";
            const string standard = "Assets/GCU3/Prefabs/UI/LoadingScreens/LoadingScreen.prefab";
            // The boot screen prefab holds only its component, with no Canvas. The standard screen
            // gets a Canvas, a CanvasGroup on its root for fading, and two text children for the
            // title and the tip.
            Prefab(boot, root => Add(root, "Drasario.GCU3.Game.LoadingScreen.GCU3BootLoadingScreen"), true);
            Prefab(standard, root =>
            {
                Add(root, "UnityEngine.Canvas");
                Add(root, "Drasario.GCU3.Game.LoadingScreen.GCU3LoadingScreen",
                    ("_fadingGroup", Add(root, "UnityEngine.CanvasGroup")),
                    ("_titleText", Add(Obj("Title", root.transform, true), "TMPro.TextMeshProUGUI")),
                    ("_loadingTipText", Add(Obj("Tip", root.transform, true), "TMPro.TextMeshProUGUI")));
            }, true);
            // The default screen covers every mode change. The single specific rule lists one
            // eligible source mode, whose internal value is 0, and maps it to the boot screen.
            return new (string, object)[]
            {
                ("_defaultLoadingScreen", Guid(standard)),
                ("_specificLoadingScreens", new object[]
                {
                    F(("_rules", new[] { New("Drasario.GCU3.Game.LoadingScreen.LoadingScreenSingleRule_GameModes",
                            ("_eligibleSourceModes", new object[] { F(("_internalValue", 0)) })) }),
                      ("_loadingScreens", new object[] { Guid(boot) })),
                }),
            };
        }

        /// <summary>
        /// Unlike Prefab, which is keyed by a project path, this takes only a name. The splashes
        /// parameters hold the returned object directly.
        /// </summary>
        private static GameObject Engine_Prefab(string name, System.Action<GameObject> build) =>
            UnityEngine.StandIn.Engine.CreatePrefab(name, build, true);
    }
}
