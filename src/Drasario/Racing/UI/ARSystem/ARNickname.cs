/*
 * Shows a racer's nickname and rank as an AR element and attaches an ARRacingComponent to itself
 * while a race game mode is running. On enable it handles a race mode that is already current,
 * then listens to GameModeManager.GameModeStarted for later mode changes. Entering a race creates
 * the component once and deactivates the element, while any other mode removes the component.
 * OnDisable drops the subscription and OnDestroy removes a leftover component.
 */
using Drasario.Core.Game;
using Drasario.Game.UI.ARSystem;
using Drasario.Racing.Game;
using TMPro;
using UnityEngine;

namespace Drasario.Racing.UI.ARSystem
{
    [RequireComponent(typeof(ARFadingComponent))]
    [RequireComponent(typeof(ARScalingComponent))]
    public class ARNickname : IARElement
    {
        /// <summary>
        /// Receives the nickname; Awake also writes the placeholder text into it.
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI _text;

        [SerializeField]
        private TextMeshProUGUI _rankText;

        private ARRacingComponent _racingComponent;

        /// <summary>
        /// Shown in the name label only when running in the editor; player builds start with empty
        /// text.
        /// </summary>
        [SerializeField]
        private string _debugName = "";

        //--------------------------------------------------------------------------------

        public void SetNickname(string nickname)
        {
            _text.text = nickname;
        }

        public void SetRank(string rank)
        {
            _rankText.text = rank;
        }

        //--------------------------------------------------------------------------------
        #region OnEnable/OnDisable/OnDestroy

        protected override void Awake()
        {
            base.Awake();
            if (Application.isEditor)
            {
                _text.text = _debugName;
            }
            else
            {
                _text.text = "";
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // A race already in progress is handled immediately. The subscription is still added
            // afterwards, so later mode starts are also seen. Nothing is done when no
            // GameModeManager instance exists.
            if (GameModeManager.Instance != null)
            {
                RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;
                if (raceMode != null)
                {
                    OnGameModeStarted(raceMode);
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
            // Entering a race adds the racing component (the guard in CreateRacingComponent
            // prevents a second one) and deactivates the element. Any other mode removes the
            // component if present.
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
            // The null check makes repeated race starts reuse the same component. AddComponent
            // registers it with the element after Unity attaches it to the GameObject.
            if (_racingComponent == null)
            {
                _racingComponent = gameObject.AddComponent<ARRacingComponent>();
                AddComponent(_racingComponent);
            }
        }

        private void DestroyRacingComponent()
        {
            // Unregisters from the element before destroying, then clears the field so OnDestroy
            // and later mode changes do not try to remove it again.
            RemoveComponent(_racingComponent);
            Destroy(_racingComponent);
            _racingComponent = null;
        }

        #endregion
    }
}
