/*
 * Base AR element that attaches an ARRacingComponent to itself while a race game mode runs and
 * removes it for any other mode. On enable it either handles a race that is already current or,
 * when no race is current, waits for GameModeManager.GameModeStarted. OnDisable unsubscribes and
 * OnDestroy removes any component still attached.
 */
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Game.UI.ARSystem;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.Racing.UI.ARSystem
{
    public class ARRacerBase : IARElement
    {
        private ARRacingComponent _racingComponent;

        //--------------------------------------------------------------------------------

        #region OnEnable/OnDisable/OnDestroy

        protected override void OnEnable()
        {
            base.OnEnable();
            if (GameModeManager.Instance != null)
            {
                RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;
                // When a race is already current it is handled here and the method returns without
                // subscribing, so later mode starts reach this element only if it was enabled
                // while no race was running.
                if (raceMode != null)
                {
                    OnGameModeStarted(raceMode);
                    return;
                }
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
            }
        }

        protected override void OnDisable()
        {
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            }
            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            if (_racingComponent != null) // Destroyed by the engine because the element is destroyed
            {
                DestroyRacingComponent();
            }

            base.OnDestroy();
        }

        #endregion

        //--------------------------------------------------------------------------------

        #region Events

        private void OnGameModeStarted(IGameMode gameMode)
        {
            // A race start creates the racing component, which is added only once, and deactivates
            // the element. Any other mode tears the component down.
            if (gameMode is RaceMode)
            {
                CreateRacingComponent();
                Deactivate();
            }
            else
            {
                if (_racingComponent != null)
                {
                    DestroyRacingComponent();
                }
            }
        }

        private void CreateRacingComponent()
        {
            // Only one component is added per element, and it is registered with the element right
            // after Unity attaches it.
            if (_racingComponent == null)
            {
                _racingComponent = gameObject.AddComponent<ARRacingComponent>();
                AddComponent(_racingComponent);
            }
        }

        private void DestroyRacingComponent()
        {
            // The order is unregister, destroy, then clear the field, so the null checks elsewhere
            // skip later removals.
            RemoveComponent(_racingComponent);
            Destroy(_racingComponent);
            _racingComponent = null;
        }

        #endregion
    }
}
