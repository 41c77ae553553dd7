using Drasario.Core.Game;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.CoreUI.LoadingScreen
{
    /// <summary>
    /// A behaviour that solves a soft lock issue when switching scene and an input module is used to
    /// navigate through the menu.
    /// </summary>
    /// <remarks>
    ///
    /// https://forum.unity.com/threads/cant-select-buttons-after-scene-swap.1336893/
    /// Race condition can happen between Eventsystem.Input initialization and loadingScreenCanvas opening/closing:
    /// It prevents the target scene Eventsystem inputs to get the correct value.
    /// First Time Loading is OK :
    /// 1: talk to merchant
    /// 2: load scene : Eventsystem Input initialization.
    /// 3: showLoadingScreen : Eventsystem Input blocked
    /// 4: hideLoadingScreen : too late
    /// </remarks>
    sealed public class LoadingInputPreventer : MonoBehaviour
    {
        /// <summary>
        /// Registers only if the game mode manager exists at Awake. Otherwise inputs are never
        /// paused.
        /// </summary>
        private void Awake()
        {
            if (GameModeManager.Instance != null)
            {
                GameModeManager.Instance.GameModeChangeRequested += OnGameModeChangeRequested;
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
            }
        }

        private void OnDestroy()
        {
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeChangeRequested -= OnGameModeChangeRequested;
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            }

            _disabledPlayerInputs?.Clear();
        }

        /// <summary>
        /// Deactivates only inputs that are active now and records them, so that only those are
        /// reactivated when the mode starts.
        /// </summary>
        private void OnGameModeChangeRequested(GameModeInfo gameModeInfo)
        {
            foreach (var playerInput in PlayerInput.all)
            {
                if (playerInput != null)
                {
                    if (playerInput.inputIsActive)
                    {
                        // Several change requests before a start would otherwise record the same
                        // input twice.
                        if (!_disabledPlayerInputs.Contains(playerInput))
                        {
                            _disabledPlayerInputs.Add(playerInput);
                            playerInput?.DeactivateInput();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Reactivates every recorded input, including ones that were disabled elsewhere in the
        /// meantime, then forgets them.
        /// </summary>
        private void OnGameModeStarted(IGameMode gameMode)
        {
            foreach (var toActivate in _disabledPlayerInputs)
            {
                toActivate?.ActivateInput();
            }
            _disabledPlayerInputs.Clear();
        }

        private List<PlayerInput> _disabledPlayerInputs = new List<PlayerInput>();
    }
}
