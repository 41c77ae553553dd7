/*
 * Builds an InputManager or a GCU3InputManager inside Engine.Build, adds devices to the
 * InputSystem and checks how the managers react to them. The first test feeds a key press through
 * InputState.Change and reads the action and the events it produces. The second asks which device
 * a mouse falls back to as mice are added. Each test removes the devices it added in a finally
 * block, so a failing assertion still leaves the InputSystem without them for the next test in the
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// A key pressed on a connected keyboard reaches the game through its own input actions (the shipped
    /// GCU3InputActions asset, a default asset of the input manager) and makes the keyboard the main device.
    /// </summary>
    [Collection("Engine")]
    public class InputManagerTests
    {
        [Fact]
        public void A_pressed_key_performs_the_bound_game_action_and_the_keyboard_becomes_the_main_device()
        {
            Engine.Reset();
            // The actions asset is read as JSON from GCU3InputActions.inputactions in the test's
            // base directory.
            InputActionAsset actions = InputActionAsset.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GCU3InputActions.inputactions")));
            InputManager manager = null;
            Engine.Build(() =>
            {
                var inputs = new GameObject("Inputs");
                manager = inputs.AddComponent<InputManager>();
                // The default actions list is a private field declared on IInputManager, so it is
                // set by reflection on that type while the scene is built.
                typeof(IInputManager).GetField("_defaultInputActions", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(manager, new List<InputActionAsset> { actions });
                inputs.AddComponent<DrasarioInputManager>();
            });
            // With a gamepad also present, the keyboard is not the main device before the press,
            // so its becoming main is a real change.
            var gamepad = InputSystem.AddDevice<Gamepad>();
            var keyboard = InputSystem.AddDevice<Keyboard>();
            try
            {
                Engine.RunFrames(1);
                Assert.True(manager.IsSetup);
                Assert.True(actions.enabled);
                Assert.NotSame(keyboard, manager.MainDevice);
                InputDevice pressedOn = null, newMain = null;
                // Handlers are attached only after the first frame, so only the key press below
                // can fill these two variables.
                manager.DeviceButtonPressed += device => pressedOn = device;
                manager.MainDeviceChangedEvent += (previous, current) => newMain = current;

                // Sets the enter key's value to 1; the assertions read the result in the same
                // frame, without running another.
                InputState.Change((InputControl<float>)keyboard.TryGetChildControl("enter"), 1f);

                Assert.True(actions.FindAction("UI/Submit").WasPerformedThisFrame());
                Assert.False(actions.FindAction("UI/Cancel").WasPerformedThisFrame());
                Assert.Same(keyboard, pressedOn);
                Assert.Same(keyboard, newMain);
                Assert.Same(keyboard, manager.MainDevice);
            }
            finally
            {
                actions.Disable();
                InputSystem.RemoveDevice(keyboard);
                InputSystem.RemoveDevice(gamepad);
            }
        }

        /// <summary>One player's lone mouse beside a keyboard is kept for playing; only a second mouse makes it fall back to the main device.</summary>
        [Fact]
        public void A_lone_mouse_beside_a_keyboard_is_kept_and_falls_back_to_the_main_device_beside_a_second_mouse()
        {
            Engine.Reset();
            Drasario.GCU3.Inputs.GCU3InputManager manager = null;
            Engine.Build(() => manager = new GameObject("Inputs").AddComponent<Drasario.GCU3.Inputs.GCU3InputManager>());
            var keyboard = InputSystem.AddDevice<Keyboard>();
            var mouse = InputSystem.AddDevice<Mouse>();
            Mouse second = null;
            try
            {
                // With a single mouse beside the keyboard, the mouse itself is returned.
                Assert.Same(mouse, manager.FallbackMouseToMainDevice(mouse));
                second = InputSystem.AddDevice<Mouse>();
                // Once a second mouse exists, the same call returns the manager's main device
                // instead.
                Assert.Same(manager.MainDevice, manager.FallbackMouseToMainDevice(mouse));
            }
            finally
            {
                // second stays null if AddDevice was never reached, so only a mouse that was
                // actually added is removed.
                if (second != null) InputSystem.RemoveDevice(second);
                InputSystem.RemoveDevice(mouse);
                InputSystem.RemoveDevice(keyboard);
            }
        }
    }
}
