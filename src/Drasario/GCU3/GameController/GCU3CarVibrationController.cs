/*
 * Connects the race-start countdown and the saved gamepad vibration option to the shared car
 * vibration controller. Initialize subscribes to the countdown module's sensor and finished events
 * when the race mode has a countdown module. Delete unsubscribes them before the base teardown.
 * SetRumbleToRacer copies the player's saved vibration toggle onto the racer's controller config,
 * looking up the save data the first time and caching it.
 */
using Drasario.Core.Game;
using Drasario.Game.Actor.Controller;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.Save;
using Drasario.Racing.Controller;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Racing.Vibrations;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.GameController
{
    using Racing = Drasario.Racing;
    public sealed class GCU3CarVibrationController : CarVibrationController
    {
        /// <summary>
        /// Options module fetched from the save strategy singleton on first use and then reused.
        /// </summary>
        private GCU3OptionsSaveModule _optionsSaveModule;
        private GCU3ControlSaveData _controlSaveData;
        /// <summary>
        /// Stays null when the race mode has no countdown module, so Delete then has nothing to
        /// unsubscribe.
        /// </summary>
        private CountdownModule _countdownModule;

        public override void Initialize(IRacer racer, InputDevice inputDevice, Racing.Game.RaceMode raceMode, CarVibrationGameModeModuleParameters vibrationsParameters)
        {
            base.Initialize(racer, inputDevice, raceMode, vibrationsParameters);

            if (_raceMode.TryGetFirstModuleOfType(out _countdownModule))
            {
                _countdownModule.CountDownSensorFired += OnCountDownFiredEvent;
                _countdownModule.CountdownFinished += OnCountDownFinishedEvent;
            }
        }

        public override void Delete()
        {
            if (_countdownModule != null)
            {
                _countdownModule.CountDownSensorFired -= OnCountDownFiredEvent;
                _countdownModule.CountdownFinished -= OnCountDownFinishedEvent;
                // Clearing the field makes a second Delete skip the unsubscribe instead of
                // removing the handlers twice.
                _countdownModule = null;
            }

            base.Delete();
        }

        public override void SetRumbleToRacer(Racing.Racer.Racer racer)
        {
            if (_controlSaveData == null)
            {
                GetControlSaveData();
            }

            // The saved bool becomes the value of VibrationConfigFlag on this racer's game
            // controller config.
            racer.ControllerData.PlayerControls.GameControllerConfig.SetConfigFlag<VibrationConfigFlag>(_controlSaveData.EnableGamepadVibrations);
        }

        private void GetControlSaveData()
        {
            if (_controlSaveData == null)
            {
                if (_optionsSaveModule == null)
                {
                    _optionsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>();
                }

                // Cached after the first lookup, so later calls skip the save strategy entirely.
                _controlSaveData = _optionsSaveModule.OptionsSaveData.ControlSaveData;
            }
        }
    }
}
