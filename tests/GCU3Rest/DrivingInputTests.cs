using System.Collections.Generic;
using System.IO;
using Drasario.Core.Game;
using Drasario.Game.Actor.Controller;
using Drasario.GCU3.GameController;
using Drasario.Racing.Controller;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Drasario.Tests.GCU3UI;

namespace Drasario.Tests.GCU3Rest
{
    /// <summary>
    /// Driving from the keyboard: the game settings' vehicle controller gives the keyboard's module for the keyboard's
    /// mode, and its handlers, reading the joined player's actions, see the held up arrow as the engine pedal pressed
    /// and the held left arrow as the steering turned left; released, both go back to rest. The gamepad's steering with the
    /// gyroscope on adds the device's roll to the stick.
    /// </summary>
    [Collection("Engine")]
    public class DrivingInputTests
    {
        [Fact]
        public void HeldArrowsPressTheEnginePedalAndSteerLeft()
        {
            using var run = new TitleScreenRun();
            run.Key("enter"); // the player joins
            Assert.True(run.RunUntil(() => PlayerInput.all.Count > 0, 600));
            Assert.True(IGameManager.Instance.GameSettingsContainer.TryGetSettings(out GameControllerSettings settings));
            PlayerInput input = PlayerInput.all[0];
            ActorControllerSettings vehicle = settings.VehicleControllerSettings;
            Assert.True(vehicle.TryGetControllerModuleSettingsForMode(vehicle.GetPrefferedControlModeForDevice(System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<Keyboard>(input.devices))), out IControllerModuleSettings moduleSettings));
            var module = Assert.IsType<GCU3KeyboardVehicleControllerModule>(moduleSettings.CreateModule(new Drasario.Game.Actor.Controller.GameController()));
            var engine = new KeyboardEngineControlHandler(input, module) { IsEngineHandlerEnabled = true };
            var steering = new KeyboardSteeringControlHandler(input, module);

            string file = Path.GetTempFileName();
            File.WriteAllText(file, $"{Time.frameCount + 1} key upArrow 5\n{Time.frameCount + 1} key leftArrow 5\n");
            Drasario.Player.InputScript.Load(file).Connect();
            Engine.RunFrames(3);
            Assert.True(engine.TryUpdate());
            Assert.Equal(1f, engine.EnginePedalPosition);
            Assert.Equal(-1f, steering.RetrieveRawInput());
            Engine.RunFrames(5);
            Assert.False(engine.TryUpdate());
            Assert.Equal(0f, steering.RetrieveRawInput());
        }

        /// <summary>The gamepad's steering with the gyroscope on: the stick held half left on a device held flat steers
        /// half left, the flat device's roll adding nothing to it.</summary>
        [Fact]
        public void GyroscopeSteeringOnAFlatDeviceFollowsTheStickAlone()
        {
            using var run = new TitleScreenRun();
            run.Gamepad("buttonSouth"); // the player joins
            Assert.True(run.RunUntil(() => PlayerInput.all.Count > 0, 600));
            Assert.True(IGameManager.Instance.GameSettingsContainer.TryGetSettings(out GameControllerSettings settings));
            PlayerInput input = PlayerInput.all[0];
            Gamepad pad = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<Gamepad>(input.devices));
            ActorControllerSettings vehicle = settings.VehicleControllerSettings;
            Assert.True(vehicle.TryGetControllerModuleSettingsForMode(vehicle.GetPrefferedControlModeForDevice(pad), out IControllerModuleSettings moduleSettings));
            // Its roll sensitivity as the game's settings give one: a tilt of 90 degrees is full lock.
            var roll = ScriptableObject.CreateInstance<SensitivitySetup>();
            Drasario.Player.SceneFile.Set(roll, ("_sensitivityCurveMin", AnimationCurve.Linear(0, 0, 90, 1)), ("_sensitivityCurveMax", AnimationCurve.Linear(0, 0, 90, 1)));
            Drasario.Player.SceneFile.Set(moduleSettings, ("_deviceRollSensitivitySetup", roll));
            var module = Assert.IsType<GCU3GamepadVehicleControllerModule>(moduleSettings.CreateModule(new Drasario.Game.Actor.Controller.GameController()));
            var steering = new GamepadSteeringControlHandler(input, module) { IsSteeringHandlerEnabled = true };

            InputSystem.AddDevice<Gyroscope>();
            UnityEngine.InputSystem.LowLevel.InputState.Change(pad.leftStick, new Vector2(-0.5f, 0f));
            Engine.RunFrames(2);
            typeof(GamepadSteeringControlHandler).GetMethod("TryUpdate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null, new[] { typeof(Drasario.Core.Speed) }, null).Invoke(steering, new object[] { default(Drasario.Core.Speed) });
            Assert.Equal(-0.5f, steering.RetrieveRawInput(), 3);
            Assert.Equal(steering.RetrieveRawInput(), steering.SteeringPosition);
        }
    }
}
