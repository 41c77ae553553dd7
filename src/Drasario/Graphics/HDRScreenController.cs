/*
 * Shows the HDR calibration menu once per save, and only when HDR output is available and the
 * displayed-elements save data says it has not been shown. OnEnable calls Init directly once the
 * save strategy has started, or subscribes Init to its state changes until then. Init loads that
 * save data, then calls LaunchMenuRequest at once or waits for a game mode to start.
 * LaunchMenuRequest queues ShowMenuWhenAuthorized with the priority manager. That task shows the
 * menu and stays pending until OnMenuHidden marks the menu as displayed, saves, stores the slider
 * value and HDR state in the graphics save, and completes the task's completion source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.GCU3;
using Drasario.Core.Game;
using Drasario.Game.Save;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.Graphics;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.Graphics
{
    public class HDRScreenController : MonoBehaviour
    {
        private OptionsHDRCalibrationMenu _hdrMenu;
        /// <summary>
        /// Created anew for each showing; the prioritized task awaits it, so the task stays running
        /// for as long as the menu is up.
        /// </summary>
        private TaskCompletionSource<bool> _menuHiddenCompletionSource;
        private GCU3DisplayedElementsSaveData _saveData;
        /// <summary>
        /// These flags record which event handler is attached, so each handler is removed exactly
        /// once, by the first call that runs it.
        /// </summary>
        private bool _hasMenuRequestSubscription;
        private bool _hasSaveSubscription;

        void OnEnable()
        {
            // Runs only while the save data is still unloaded, so enabling the component again
            // after Init has run does nothing.
            if (_saveData == null)
            {
                if (GCU3SaveStrategy.Instance.CurrentState != SaveStrategy.State.Started)
                {
                    GCU3SaveStrategy.Instance.StateChanged += Init;
                    _hasSaveSubscription = true;
                }
                else
                {
                    Init(SaveStrategy.State.Started, SaveStrategy.State.Started);
                }
            }
        }

        void OnDestroy()
        {
            if (_hdrMenu != null)
            {
                _hdrMenu.MenuHidden -= OnMenuHidden;
                _hdrMenu = null;
            }

            _menuHiddenCompletionSource = null;
        }

        public void LaunchMenuRequest(IGameMode mode)
        {
            // Detaches itself on its first call, so a later game mode start does not queue a
            // second request.
            if (_hasMenuRequestSubscription)
            {
                GameModeManager.Instance.GameModeStarted -= LaunchMenuRequest;
                _hasMenuRequestSubscription = false;
            }

            if (!HDROutputUtility.IsHDROutputAvailable)
            {
                return;
            }

            if (!mode.TryGetFirstModuleOfType(out OptionsMenusContainerModule module))
            {
                return;
            }

            // The flag is checked again when the request is made, not only in Init.
            if (_saveData.HDRDisplayed)
            {
                return;
            }

            if (!IGameManager.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings))
            {
                // Without these settings there are no priority parameters to queue the task with,
                // so the request fails loudly instead of being skipped.
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }

            var parameters = priorityManagerSettings.ShowTitleScreenHDRPriorityParameters;
            // The priority manager decides when the menu may appear; the token it passes is handed
            // to ShowMenuWhenAuthorized.
            PriorityManager.PrioritizedTaskDelegate task = (CancellationToken token) => ShowMenuWhenAuthorized(module, token);
            PriorityManager.Instance.RequestTaskExecution(new PriorityRequest(in parameters, in task));
        }

        public void Init(SaveStrategy.State newState, SaveStrategy.State previousState)
        {
            if (newState != SaveStrategy.State.Started)
            {
                return;
            }

            if (_hasSaveSubscription)
            {
                GCU3SaveStrategy.Instance.StateChanged -= Init;
                _hasSaveSubscription = false;
            }

            _saveData = GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>().DisplayedElementsSaveData;

            // The menu has already been shown for this save, so nothing is requested and no
            // game-mode subscription is made.
            if (_saveData.HDRDisplayed)
            {
                return;
            }

            if (GameModeManager.Instance.CurrentGameMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Couldn't find gameMode yet, making the request when it's loaded.");
                GameModeManager.Instance.GameModeStarted += LaunchMenuRequest;
                _hasMenuRequestSubscription = true;
                return;
            }
            LaunchMenuRequest(GameModeManager.Instance.CurrentGameMode);
        }

        private async void OnMenuHidden()
        {
            // The flag is set before saving, so that save writes the menu as shown.
            _saveData.HDRDisplayed = true;
            await GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>().TrySave();

            // TrySetResult returns false when this source is already complete, for example if the
            // menu is hidden again while this handler is still attached.
            if (!_menuHiddenCompletionSource.TrySetResult(true))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Couldn't set MenuHidenCompletionSource to true");
            }

            var saveModule = GCU3SaveStrategy.Instance.GetModule<GCU3GraphicsSaveModule>();
            // The slider value is read from the menu that was just hidden and becomes the saved
            // HDR curve time; HDR is switched on in the graphics save.
            saveModule.GraphicsSaveData.HDRCurveTime = _hdrMenu.GetSliderValue();
            saveModule.GraphicsSaveData.HDREnabled = true;

            await saveModule.TrySave();
        }

        private async Task ShowMenuWhenAuthorized(OptionsMenusContainerModule module, CancellationToken token)
        {
            // A fresh source is needed for each showing, because a completed source cannot be
            // reset.
            _menuHiddenCompletionSource = new TaskCompletionSource<bool>();

            _hdrMenu = module.PrefabInstance.OptionsHDRCalibrationMenu;
            _hdrMenu.Initialize(true);
            _hdrMenu.MenuHidden += OnMenuHidden;

            _hdrMenu.Show();

            // The priority task completes only when OnMenuHidden sets this result.
            await _menuHiddenCompletionSource.Task;
        }
    }
}
