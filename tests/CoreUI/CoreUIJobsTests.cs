/*
 * Tests the popup, waiter, scroll, tab and animation components of the UI layer, each built from
 * plain GameObjects, either directly or inside Engine.Build, and then driven frame by frame.
 * Private serialized fields that the components read are filled with Set, which searches the whole
 * type hierarchy. Asynchronous results are awaited with Run, which pumps engine frames until the
 * task ends. The popup tests register a prefab under an Addressables key so that PopupManager can
 * load it through an AssetReferenceGameObject. The animation tests build GeneratedAnimation
 * entries in code and hand them to an AnimationGenerator.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.CoreUI.Animation;
using Drasario.CoreUI.Popup;
using Drasario.CoreUI.TextMeshPro;
using UnityEngine;
using TMPro;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.CoreUI
{
    /// <summary>
    /// Shares the Engine xUnit collection with the other test classes, so these tests do not run in
    /// parallel with them over the same engine state.
    /// </summary>
    [Collection("Engine")]
    public class CoreUIJobsTests
    {
        /// <summary>
        /// Assigns a field by name on target, searching from its runtime type up through each base
        /// type, because reflection with NonPublic does not return private fields declared on a
        /// base class. Public and non-public instance fields are both found, and the first match,
        /// the one closest to the runtime type, is the one set. If no type in the chain declares
        /// the field, a MissingFieldException names the runtime type and the field.
        /// </summary>
        static void Set(object target, string field, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (info != null)
                {
                    info.SetValue(target, value);
                    return;
                }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>
        /// Pumps engine frames until the task completes, failing the test if it is still running at
        /// Engine.RunUntil's limit of 600, and then returns the result; a faulted task rethrows
        /// through Result.
        /// </summary>
        static T Run<T>(Task<T> task)
        {
            Assert.True(Engine.RunUntil(() => task.IsCompleted, 600));
            return task.Result;
        }

        /// <summary>
        /// Makes a child of a prefab: the part is created through Engine.CreatePrefab, parented
        /// under root, and the requested component is returned so it can be wired into a field.
        /// </summary>
        static T Part<T>(GameObject root, string name) where T : Component
        {
            GameObject part = Engine.CreatePrefab(name, null, true);
            part.transform.SetParent(root.transform);
            return part.AddComponent<T>();
        }

        /// <summary>The system popup's prefab as the game's popup list holds it: a menu with its canvas, texts and accept button.</summary>
        static GameObject SystemPopupPrefab()
        {
            // A fresh parameters instance is set on the popup; the title, message and accept
            // button are child parts the popup reaches only through the fields set below.
            var parameters = ScriptableObject.CreateInstance<ContextualizedPopupParameters>();
            return Engine.CreatePrefab("SystemPopup", go =>
            {
                go.AddComponent<Canvas>();
                go.AddComponent<IMenu>();
                var popup = go.AddComponent<SystemPopup>();
                Set(popup, "_parameters", parameters);
                Set(popup, "_titleText", Part<TextMeshProUGUI>(go, "Title"));
                Set(popup, "_messageText", Part<TextMeshProUGUI>(go, "Message"));
                Set(popup, "_acceptButton", Part<Button>(go, "Accept"));
            }, true);
        }

        /// <summary>
        /// Registers the system popup prefab, builds a scene with the menu and input managers and a
        /// PopupManager pointing at that prefab, and then preloads it. The first preload must
        /// report true, so callers get a manager whose popup prefab is already loaded.
        /// </summary>
        static PopupManager PopupManagerWithTheSystemPopup()
        {
            // Clearing first keeps a prefab registered by an earlier test from answering the same
            // key.
            Addressables.ClearRegistry();
            Addressables.RegisterAsset("system-popup", SystemPopupPrefab());

            PopupManager manager = null;
            Engine.Build(() =>
            {
                var ui = new GameObject("UI");
                ui.AddComponent<MenuContextManager>();
                ui.AddComponent<DrasarioPlayerInputManager>();
                ui.AddComponent<InputManager>();
                manager = new GameObject("Popups").AddComponent<PopupManager>();
                // The manager's own transform is its anchor, which is why the test later finds the
                // shown popup with GetComponentInChildren.
                Set(manager, "_anchor", manager.transform);
                Set(manager, "_prefabAssetReferencesList", new List<AssetReferenceGameObject> { new AssetReferenceGameObject("system-popup") });
            });
            Engine.RunFrame();
            Assert.True(Run(manager.TryPreloadAssets()));
            return manager;
        }

        [Fact]
        public void SystemPopupShowsItsMessageUntilAcceptedThenIsDisposed()
        {
            Engine.Reset();
            PopupManager manager = PopupManagerWithTheSystemPopup();
            // Building the manager makes it the static Instance.
            Assert.Same(manager, PopupManager.Instance);
            // The helper has already loaded the assets, so a second preload reports false.
            Assert.False(Run(manager.TryPreloadAssets()));

            // Error level, code 12 and text No space left; the message field is expected to read
            // (12) No space left, with the code in brackets ahead of the text.
            Task<PopupResult> request = manager.ShowSystemPopup(SystemPopupLevel.Error, 12, "No space left");
            // Three frames pass without an answer: the request stays pending while exactly one
            // popup is open.
            Engine.RunFrames(3);
            Assert.False(request.IsCompleted);
            Assert.Equal(1, manager.PopupCount);

            SystemPopup shown = manager.GetComponentInChildren<SystemPopup>();
            Assert.NotNull(shown);
            Assert.Equal("(12) No space left", shown.transform.Find("Message").GetComponent<TextMeshProUGUI>().text);
            // Invoking the accept button's onClick is what completes the request.
            shown.transform.Find("Accept").GetComponent<Button>().onClick.Invoke();

            Assert.Equal(PopupResult.Accept, Run(request));
            Assert.Equal(0, manager.PopupCount);
            // The popup object is gone one frame after acceptance; == is used rather than
            // Assert.Null because a destroyed Unity object equals null only through its overloaded
            // operator.
            Engine.RunFrame();
            Assert.True(shown == null);
        }

        [Fact]
        public void PopupRequestForATypeWithNoPrefabEndsInError()
        {
            // With the registry cleared and no prefab list set on the manager, preloading still
            // succeeds, but the system popup has no prefab, so the request resolves to Error
            // rather than faulting.
            Engine.Reset();
            Addressables.ClearRegistry();
            PopupManager manager = null;
            Engine.Build(() => manager = new GameObject("Popups").AddComponent<PopupManager>());
            Engine.RunFrame();
            Assert.True(Run(manager.TryPreloadAssets()));

            Assert.Equal(PopupResult.Error, Run(manager.ShowSystemPopup(SystemPopupLevel.Error, 1, "")));
        }

        [Fact]
        public void CancelledPopupEndsWithCancel()
        {
            Engine.Reset();
            PopupManager manager = PopupManagerWithTheSystemPopup();
            using var cancellation = new CancellationTokenSource();
            Task<PopupResult> shown = manager.ShowSystemPopup(SystemPopupLevel.Info, 3, "Cancelled", cancellation.Token);
            // One frame runs before the token is cancelled, so the cancellation arrives after the
            // request has started, and the result is expected to be Cancel.
            Engine.RunFrame();
            cancellation.Cancel();

            Assert.Equal(PopupResult.Cancel, Run(shown));
        }

        [Fact]
        public void WaiterStaysShownAtTheFirstRequestedPlaceUntilTheLastRequesterFreesIt()
        {
            Engine.Reset();
            WaiterManager manager = null;
            SimpleWaiterMenu menu = null;
            GameObject center = null, bottomLeft = null;
            Engine.Build(() =>
            {
                var menuObject = new GameObject("Waiter", typeof(RectTransform), typeof(Canvas));
                menu = menuObject.AddComponent<SimpleWaiterMenu>();
                // Menu context use is turned off; this scene has no MenuContextManager.
                Set(menu, "_useMenuContext", false);
                center = new GameObject("Center", typeof(RectTransform));
                center.transform.SetParent(menuObject.transform);
                bottomLeft = new GameObject("BottomLeft", typeof(RectTransform));
                bottomLeft.transform.SetParent(menuObject.transform);
                Set(menu, "_panelCenter", center);
                Set(menu, "_panelBottomLeft", bottomLeft);
                manager = new GameObject("Waiters").AddComponent<WaiterManager>();
                Set(manager, "_cleanPreventersAtEachLoadingStart", false);
                Set(manager, "_waiterMenu", menu);
            });
            Engine.RunFrame();
            object first = new object(), second = new object();

            // Two requesters ask for different places: the first for the centre panel, the second
            // for the bottom-left one. The panel shown stays the first one requested, so
            // bottomLeft is still inactive after the second request.
            manager.RequestWaiter(first, SimpleWaiterDisplayMode.Center);
            manager.RequestWaiter(second, SimpleWaiterDisplayMode.BottomLeft);
            Assert.True(menu.Enabled);
            Assert.True(center.activeSelf);
            Assert.False(bottomLeft.activeSelf);

            // Freeing one requester keeps the waiter shown while another still holds it.
            manager.FreeWaiter(first);
            Assert.True(menu.Enabled);
            Assert.True(manager.HasWaiter(second));

            // Once the last requester is freed, the menu is disabled and its display mode is
            // Invisible.
            manager.FreeWaiter(second);
            Assert.False(menu.Enabled);
            Assert.Same(SimpleWaiterDisplayMode.Invisible, menu.CurrentDisplayMode);
        }

        [Fact]
        public void VerticalScrollContentStacksItemsDownwardAndGrowsByTheirHeight()
        {
            Engine.Reset();
            var scroll = new GameObject("Scroll", typeof(RectTransform)).AddComponent<ScrollRect>();
            var content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(scroll.transform, false);
            // Content is anchored across the top edge with zero size, so its height comes only
            // from the items added.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.sizeDelta = Vector2.zero;
            scroll.content = content;

            var positions = new List<float>();
            // Each item is 50 high, so AddContentVertical gives item i the anchored y -(50·i +
            // 25), that is -25, -75 and -125, and grows the content by 50 each time, to 150.
            for (int i = 0; i < 3; i++)
            {
                var item = new GameObject("Item" + i, typeof(RectTransform)).GetComponent<RectTransform>();
                item.sizeDelta = new Vector2(100, 50);
                scroll.AddContentVertical(item);
                positions.Add(item.anchoredPosition.y);
            }

            Assert.Equal(150f, content.rect.height, 3);
            Assert.Equal(new[] { -25f, -75f, -125f }, positions);
        }

        [Fact]
        public void TranslatorBringsAnItemToTheViewportTopTeleportedOrAnimated()
        {
            Engine.Reset();
            var scroll = new GameObject("Scroll", typeof(RectTransform)).AddComponent<ScrollRect>();
            ((RectTransform)scroll.transform).sizeDelta = new Vector2(100, 100);
            scroll.horizontal = false;
            var content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(scroll.transform, false);
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = Vector2.zero;
            // The x offset of 10 is set before any translation and must survive both moves.
            content.anchoredPosition = new Vector2(10, 0);
            scroll.content = content;
            scroll.viewport = (RectTransform)scroll.transform;
            var items = new List<RectTransform>();
            // Six items of 50 make the content 300 high, three times the viewport, so the lower
            // items can only be reached by moving the content.
            for (int i = 0; i < 6; i++)
            {
                var item = new GameObject("Item" + i, typeof(RectTransform)).GetComponent<RectTransform>();
                item.sizeDelta = new Vector2(100, 50);
                scroll.AddContentVertical(item);
                items.Add(item);
            }
            // The translator gets its scroll rect and default TranslationParameters through
            // private fields.
            var translator = scroll.gameObject.AddComponent<ScrollRectTranslator>();
            Set(translator, "_scrollRect", scroll);
            Set(translator, "_translationParameters", new TranslationParameters());

            // The fifth item's top is 200 below the content's top, so the content moves up by 200.
            translator.TranslateTo(items[4], true);
            // Passing true places the content at once: y becomes 200 with no frame run, and x is
            // still 10.
            Assert.Equal(new Vector2(10, 200), content.anchoredPosition);

            // Passing false animates toward items[2], whose top is 2 × 50 = 100 down; after one
            // frame with the default parameters the content is expected at y = 100.
            translator.TranslateTo(items[2], false);
            Engine.RunFrame();
            Assert.Equal(new Vector2(10, 100), content.anchoredPosition);
        }

        [Fact]
        public void TabGroupNextSkipsUnavailableTabsAndWrapsOnlyWhenCyclic()
        {
            Engine.Reset();
            TabGroup group = null;
            var tabs = new List<Tab>();
            var pages = new List<GameObject>();
            Engine.Build(() =>
            {
                var groupObject = new GameObject("Tabs");
                for (int i = 0; i < 3; i++)
                {
                    var tab = new GameObject("Tab" + i).AddComponent<Tab>();
                    tab.transform.SetParent(groupObject.transform);
                    var page = new GameObject("Page" + i);
                    Set(tab, "_toggableObject", page);
                    tabs.Add(tab);
                    pages.Add(page);
                }
                // The middle tab's object is inactive before the group starts, which makes it
                // unavailable for selection.
                tabs[1].gameObject.SetActive(false);
                group = groupObject.AddComponent<TabGroup>();
                Set(group, "_staticTabList", new List<Tab>(tabs));
                Set(group, "_isCyclic", true);
            });
            // After the first frame, the group has selected tabs[0] and only its page is active.
            Engine.RunFrame();
            Assert.Same(tabs[0], group.GetCurrentTab());
            Assert.True(pages[0].activeSelf);
            Assert.False(pages[2].activeSelf);

            // Next skips the inactive tabs[1] and selects tabs[2], swapping which page is active.
            Assert.True(group.TrySelectNext());
            Assert.Same(tabs[2], group.GetCurrentTab());
            Assert.False(pages[0].activeSelf);
            Assert.True(pages[2].activeSelf);

            // Next from the last available tab wraps to tabs[0] because the group is cyclic.
            Assert.True(group.TrySelectNext());
            Assert.Same(tabs[0], group.GetCurrentTab());

            // With wrapping turned off, Previous from the first tab fails and the selection stays
            // where it is.
            Set(group, "_isCyclic", false);
            Assert.False(group.TrySelectPrevious());
            Assert.Same(tabs[0], group.GetCurrentTab());
        }

        [Fact]
        public void TabGroupRemovingATabBeforeTheSelectionKeepsTheSelectedTabShown()
        {
            Engine.Reset();
            TabGroup group = null;
            var tabs = new List<Tab>();
            var pages = new List<GameObject>();
            Engine.Build(() =>
            {
                var groupObject = new GameObject("Tabs");
                // Four tabs whose pages all start inactive, so any active page afterwards is one
                // the group turned on.
                for (int i = 0; i < 4; i++)
                {
                    var tab = new GameObject("Tab" + i).AddComponent<Tab>();
                    tab.transform.SetParent(groupObject.transform);
                    var page = new GameObject("Page" + i);
                    page.SetActive(false);
                    Set(tab, "_toggableObject", page);
                    tabs.Add(tab);
                    pages.Add(page);
                }
                group = groupObject.AddComponent<TabGroup>();
                // Only tabs[0] is static; the other three are added as dynamic tabs after the
                // group has started.
                Set(group, "_staticTabList", new List<Tab> { tabs[0] });
            });
            Engine.RunFrame();
            group.AddDynamicTabList(tabs.GetRange(1, 3));
            // tabs[3] is selected at index 3 before the listener is attached, so announced is set
            // only by the removal.
            group.SetCurrentTab(tabs[3]);
            Tab announced = null;
            group.TabSelected += (tab, index, isStart) => announced = tab;

            // Removing tabs[1] shifts tabs[3] from index 3 to 2; the group must follow the tab
            // rather than the index, keep tabs[3] selected, announce it again and leave page 2
            // hidden.
            group.RemoveDynamicTab(tabs[1]);

            Assert.Same(tabs[3], group.GetCurrentTab());
            Assert.Same(tabs[3], announced);
            Assert.True(pages[3].activeSelf);
            Assert.False(pages[2].activeSelf);
        }

        /// <summary>
        /// Builds a GeneratedAnimation that moves an enabled Position2D property by deltaX along x
        /// over duration, with its id, trigger and duration written into private fields.
        /// </summary>
        static GeneratedAnimation SlideAnimation(string id, GeneratedAnimation.TriggerType trigger, float deltaX, float duration)
        {
            var property = new AnimatedProperty(AnimatedPropertyType.Position2D) { IsEnabled = true };
            Set(property, "_deltaVector", new Vector3(deltaX, 0, 0));
            var animation = new GeneratedAnimation();
            Set(animation, "_id", id);
            Set(animation, "_trigger", trigger);
            Set(animation, "_globalDuration", duration);
            animation.AnimatedProperties.Add(property);
            return animation;
        }

        /// <summary>
        /// Puts an AnimationGenerator holding the given animations on a RectTransform object that
        /// also has an Animation component, then runs one frame so the generator starts.
        /// </summary>
        static AnimationGenerator CreateGenerator(params GeneratedAnimation[] animations)
        {
            AnimationGenerator generator = null;
            Engine.Build(() =>
            {
                var go = new GameObject("Animated", typeof(RectTransform));
                go.AddComponent<UnityEngine.Animation>();
                generator = go.AddComponent<AnimationGenerator>();
                Set(generator, "_generatedAnimations", new List<GeneratedAnimation>(animations));
            });
            Engine.RunFrame();
            return generator;
        }

        [Fact]
        public void AnimationGeneratorPlaysTheGeneratedClipToItsEndAndReportsCompletion()
        {
            Engine.Reset();
            // With the ScriptCalled trigger, nothing plays until PlayForwardByID; the slide moves
            // 100 along x over 0.5.
            var slide = SlideAnimation("slide", GeneratedAnimation.TriggerType.ScriptCalled, 100, 0.5f);
            var events = new List<string>();
            slide.OnStarted.AddListener(() => events.Add("started"));
            slide.OnCompletedForward.AddListener(() => events.Add("forward"));
            slide.OnCompletedBackwards.AddListener(() => events.Add("backwards"));
            var generator = CreateGenerator(slide);

            generator.PlayForwardByID("slide");
            var animation = generator.GetComponent<UnityEngine.Animation>();
            // Playing by id generates a clip named after that id, whose length equals the 0.5
            // duration.
            Assert.NotNull(animation.GetClip("slide"));
            Assert.Equal(0.5f, animation.GetClip("slide").length, 3);

            // Frames run until the forward completion fires; by then only started and forward have
            // been recorded, in that order, and the Animation component has stopped.
            Assert.True(Engine.RunUntil(() => events.Contains("forward"), 600));
            Assert.Equal(new[] { "started", "forward" }, events);
            Assert.False(animation.isPlaying);
        }

        [Fact]
        public void AnimationGeneratorWithTwoOnEnableAnimationsDisablesItself()
        {
            Engine.Reset();
            // Both animations use the OnEnable trigger.
            var generator = CreateGenerator(
                SlideAnimation("a", GeneratedAnimation.TriggerType.OnEnable, 10, 1),
                SlideAnimation("b", GeneratedAnimation.TriggerType.OnEnable, 20, 1));

            // The check returns true for the duplicate, the generator is disabled, and no clip
            // named a exists.
            Assert.True(generator.CheckForDuplicateTriggers(true));
            Assert.False(generator.enabled);
            Assert.Null(generator.GetComponent<UnityEngine.Animation>().GetClip("a"));
        }

        [Fact]
        public void CreditsTagsMatchOnlyWhenEachOpeningTagIsClosed()
        {
            // Attributes and line breaks are no tags to close.
            Assert.True(RichTextHelper.DoOpeningTagsMatchClosingTags("<b><br><color=#FFFFFF>", "</color></b>"));
            // A closing tag that differs from the opening one is not a match.
            Assert.False(RichTextHelper.DoOpeningTagsMatchClosingTags("<b>", "</i>"));
        }
    }
}
