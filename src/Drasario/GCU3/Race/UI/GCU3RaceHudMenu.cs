/*
 * Race HUD menu that owns several Preventer<object> instances through which other code blocks
 * parts of the HUD, and it gates its own visibility on the global one. Show records the wish to be
 * visible in _shouldBeShown and only shows while the global preventer is empty. When that
 * preventer changes, the UI is disabled if anything is registered, or shown again if it was
 * wanted. Start also plays the GO text when the current race mode starts, and OnDestroy deletes
 * every preventer.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.UI.ARSystem;
using Drasario.GCU3.Game;
using Drasario.GCU3.UI;
using Drasario.Racing.Actor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Racing.Race.UI;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.Race.UI
{
    using VehicleActor = Drasario.Racing.Actor.VehicleActor;
    public sealed class GCU3RaceHudMenu : IContextualizedMenu<GCU3RaceHudMenuContext>
    {
        [SerializeField][Space] private UnityEvent _onShow = new UnityEvent();
        [SerializeField] private UnityEvent _onHide = new UnityEvent();
        [SerializeField] private GoTextUI _goText;
        [SerializeField] private AROverlay _arOverlay;
        [SerializeField] private UIShakeController _shakeController;
        /// <summary>
        /// Only _globalPreventer is read in this class; the other six are exposed through
        /// properties for other code.
        /// </summary>
        private Preventer<object> _progressionUIPreventer = new Preventer<object>();
        private Preventer<object> _specificRaceModeUIPreventer = new Preventer<object>();
        private Preventer<object> _cameraOptionsPreventer = new Preventer<object>();
        private Preventer<object> _optionsMenuPreventer = new Preventer<object>();
        private Preventer<object> _rewindPreventer = new Preventer<object>();
        private Preventer<object> _checkpointUIPreventer = new Preventer<object>();
        private Preventer<object> _globalPreventer = new Preventer<object>();
        private IGCU3RaceMode _raceMode;
        /// <summary>
        /// Records whether the HUD was last asked to show. The value is kept while the global
        /// preventer blocks the HUD, so the HUD can reappear when the block ends.
        /// </summary>
        private bool _shouldBeShown;
        public AROverlay ArOverlay => _arOverlay;
        public UIShakeController UIShakeController => _shakeController;
        public Preventer<object> ProgressionUIPreventer => _progressionUIPreventer;
        public Preventer<object> SpecificRaceModeUIPreventer => _specificRaceModeUIPreventer;
        public Preventer<object> CameraOptionsPreventer => _cameraOptionsPreventer;
        public Preventer<object> OptionsMenuPreventer => _optionsMenuPreventer;
        public Preventer<object> RewindPreventer => _rewindPreventer;
        public Preventer<object> CheckpointUIPreventer => _checkpointUIPreventer;
        public Preventer<object> GlobalPreventer => _globalPreventer;

        protected override void Start()
        {
            base.Start();

            _globalPreventer.ChangedEvent += OnPreventerChanged;

            // Check if the game mode is a race mode
            IGCU3RaceMode newRaceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as IGCU3RaceMode;
            // Outside an IGCU3RaceMode nothing is subscribed, and the GO text never plays.
            if (newRaceMode != null)
            {
                _raceMode = newRaceMode;
                _raceMode.RaceStarted += OnRaceStarted;
            }
        }

        protected override void OnDestroy()
        {
            if (_raceMode != null)
            {
                _raceMode.RaceStarted -= OnRaceStarted;
                _raceMode = null;
            }
            if (_progressionUIPreventer != null)
            {
                _progressionUIPreventer.Delete();
                _progressionUIPreventer = null;
            }
            if (_specificRaceModeUIPreventer != null)
            {
                _specificRaceModeUIPreventer.Delete();
                _specificRaceModeUIPreventer = null;
            }
            if (_cameraOptionsPreventer != null)
            {
                _cameraOptionsPreventer.Delete();
                _cameraOptionsPreventer = null;
            }
            if (_optionsMenuPreventer != null)
            {
                _optionsMenuPreventer.Delete();
                _optionsMenuPreventer = null;
            }
            if (_rewindPreventer != null)
            {
                _rewindPreventer.Delete();
                _rewindPreventer = null;
            }
            if (_checkpointUIPreventer != null)
            {
                _checkpointUIPreventer.Delete();
                _checkpointUIPreventer = null;
            }
            if (_globalPreventer != null)
            {
                _globalPreventer.ChangedEvent -= OnPreventerChanged;
                _globalPreventer.Delete();
                _globalPreventer = null;
            }
            base.OnDestroy();
        }

        public override void Show()
        {
            _shouldBeShown = true;

            // A blocked Show still sets _shouldBeShown, so OnPreventerChanged shows the HUD once
            // the global preventer empties.
            if (_globalPreventer.Count() > 0)
                return;

            base.Show();
            _onShow?.Invoke();
        }

        public override void Hide()
        {
            // Clearing the wish keeps a later preventer change from bringing the HUD back.
            _shouldBeShown = false;
            _onHide?.Invoke();
            base.Hide();
        }

        /// <summary>
        /// Returns null when the current game mode has no RacersManagementModule. Otherwise it
        /// returns the component on the first RacePlayer racer's race UI object, which is null if
        /// that object has no GCU3RaceHudMenu.
        /// </summary>
        public static GCU3RaceHudMenu TryRetrieveHeroHud()
        {
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType<RacersManagementModule>(out RacersManagementModule racersManagementModule))
                return null;

            return racersManagementModule.GetFirstRacer(VehicleActor.ActorType.RacePlayer).View.RaceUIGameObject.GetComponent<GCU3RaceHudMenu>();
        }

        private void OnRaceStarted()
        {
            if (_goText != null)
            {
                _goText.PlayGoTextAnimation();
            }
        }

        private void OnPreventerChanged()
        {
            if (_globalPreventer.Count() > 0)
            {
                // EnableUI(false) leaves _shouldBeShown untouched, unlike Hide, which would forget
                // the wish to be visible.
                EnableUI(false);
                return;
            }

            if (_shouldBeShown)
            {
                Show();
            }
        }
    }
}
