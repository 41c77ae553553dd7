/*
 * Drives the fade manager through engine frames to check that its screen cover is counted per
 * requester object and that a canvas tied to the fade follows it. The components are built in
 * code, so their private serialized fields are filled by reflection. StartManager wires a
 * CanvasGroup, a CanvasGroupFader and the manager onto one object. It runs one frame so the
 * components start, then clears the activations logged during start-up, so each test sees only its
 * own changes.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Drasario.Core.UI.Tools;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    [Collection("Engine")]
    public class FadeManagerTests
    {
        /// <summary>
        /// Looks up a private instance field by its exact name. If the name does not match,
        /// GetField returns null and the SetValue call throws.
        /// </summary>
        static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        static (GCU3FadeManager manager, CanvasGroup group, List<bool> activations) StartManager()
        {
            Engine.Reset();
            var root = new GameObject("PersistentPanels");
            var group = root.AddComponent<CanvasGroup>();
            // Alpha starts at 0, so the screen begins uncovered.
            group.alpha = 0f;
            var fader = new CanvasGroupFader();
            Set(fader, "_fadingGroup", group);
            var manager = root.AddComponent<GCU3FadeManager>();
            Set(manager, "_fader", fader);
            var activations = new List<bool>();
            manager.ElementActivationChanged += (element, active) => activations.Add(active);
            Engine.RunFrames(1);
            activations.Clear();
            return (manager, group, activations);
        }

        [Fact]
        public void ScreenStaysCoveredUntilTheLastRequesterLeaves()
        {
            var (manager, group, activations) = StartManager();
            object loading = new object(), quickNav = new object();

            // The first registration starts a fade-in that completes only as frames run. The
            // second returns an already completed task, because the screen is already claimed.
            Task first = manager.RegisterFaderRequest(loading, 0.1f);
            Task second = manager.RegisterFaderRequest(quickNav, 0.1f);
            Assert.True(second.IsCompleted);
            Assert.True(Engine.RunUntil(() => first.IsCompleted, 60));
            Assert.Equal(1f, group.alpha);

            // Dropping one of the two requesters completes at once and leaves alpha at 1, because
            // quickNav still holds the cover.
            Assert.True(manager.UnregisterFaderRequest(loading, 0.1f).IsCompleted);
            Engine.RunFrames(10);
            Assert.Equal(1f, group.alpha);

            Task fadeOut = manager.UnregisterFaderRequest(quickNav, 0.1f);
            Assert.True(Engine.RunUntil(() => fadeOut.IsCompleted, 60));
            Assert.Equal(0f, group.alpha);
            Assert.Equal(new List<bool> { true, true, true, false }, activations);
        }

        [Fact]
        public void RemovingAnUnknownRequesterDoesNotFadeOut()
        {
            var (manager, group, activations) = StartManager();

            // Unregistering an object that never registered completes at once, raises no
            // activation change and leaves alpha at 0.
            Assert.True(manager.UnregisterFaderRequest(new object(), 0f).IsCompleted);
            Engine.RunFrames(2);

            Assert.Empty(activations);
            Assert.Equal(0f, group.alpha);
        }

        [Fact]
        public void PanelsCanvasIsShownOnlyWhileTheFadeCoversTheScreen()
        {
            Engine.Reset();
            var fadeObject = new GameObject("Fade");
            var group = fadeObject.AddComponent<CanvasGroup>();
            var fader = new CanvasGroupFader();
            Set(fader, "_fadingGroup", group);
            var manager = fadeObject.AddComponent<GCU3FadeManager>();
            Set(manager, "_fader", fader);

            var panels = new GameObject("PersistentPanels");
            // The panels object stays inactive while the handler's fields are filled, then is
            // activated, so the handler starts with its canvas, mode and watched element already
            // set.
            panels.SetActive(false);
            var canvas = panels.AddComponent<Canvas>();
            var handler = panels.AddComponent<CanvasActivationHandler>();
            Set(handler, "_canvas", canvas);
            Set(handler, "_disableCanvasMode", CanvasActivationHandler.DisableMode.Component);
            Set(handler, "_canvasActivationElementGameObjectsList", new List<GameObject> { fadeObject });
            panels.SetActive(true);
            Engine.RunFrames(1);
            Assert.False(canvas.enabled);

            object loading = new object();
            manager.RegisterFaderRequest(loading, 0f);
            // With a zero duration, registering enables the canvas synchronously, before any frame
            // runs.
            Assert.True(canvas.enabled);

            Task fadeOut = manager.UnregisterFaderRequest(loading, 0f);
            // Even at zero duration the fade-out needs frames to finish, so the test runs up to 10
            // of them.
            Assert.True(Engine.RunUntil(() => fadeOut.IsCompleted, 10));
            Assert.False(canvas.enabled);
        }
    }
}
