/*
 * Enables onboarding only once the player enters career from the title screen, and disables it
 * again whenever the title screen starts loading. When a title screen mode starts, the manager
 * hooks the career button of that mode's menu. Pressing the button plugs onboarding in by
 * rebuilding the runtime and setting the flag that CanPlayStepsOrForceLoad reports. Loading the
 * title screen clears the flag and removes the runtime. The title menu hook is dropped on any
 * loading start, on the press and on destroy.
 */
namespace Drasario.GCU3.Game.OnBoarding
{
    using System;
    using Drasario.Common;
    using Drasario.Core.Game;
    using Drasario.GCU3.Game.TitleScreen;
    using Drasario.GCU3.GameModes;
    using Drasario.GCU3.GameModes.TitleScreen;
    using Drasario.GCU3.UI;

    public sealed class GCU3OnBoardingManager : Drasario.Game.OnBoarding.IOnBoardingManager
    {
        private bool _canPlayStepsOrForceLoad;
        private TitleScreenMenu _titleScreenMenu;

        private Action _beforeOnBoardingRaceStart;

        public event Action BeforeOnBoardingRaceStart
        {
            add
            {
                // Removing before adding attaches a handler once, no matter how many times it
                // subscribes.
                _beforeOnBoardingRaceStart -= value;
                _beforeOnBoardingRaceStart += value;
            }
            remove
            {
                _beforeOnBoardingRaceStart -= value;
            }
        }

        private void OnNewGameModeStarted(IGameMode gameMode)
        {
            if (gameMode is TitleScreenGameMode titleScreenGameMode && titleScreenGameMode.TryGetFirstModuleOfType(out TitleScreenMenusContainerModule titleScreenMenusContainerModule))
            {
                // The menu is kept so the career hook can be removed later; it comes from the
                // spawner module's prefab instance.
                _titleScreenMenu = ((IGameModePrefabSpawnerModule<TitleScreenMenusContainer>)titleScreenMenusContainerModule).PrefabInstance.TitleScreenMenu;
                _titleScreenMenu.CareerButtonPressed += OnCareerButtonPressed;
            }
        }
        private void OnGameModeLoadingStarted(GameModeInfo startingGameModeInfo)
        {
            // Returning to the title screen switches onboarding off until career is entered again.
            if(startingGameModeInfo.GameModeType == GCU3SpecificGameModes.TitleScreen)
            {
                UnplugOnBoardingIfNeeded();
            }
            
            // This runs for every loading mode, not only the title screen, so the career hook is
            // removed as soon as any mode change begins.
            if (_titleScreenMenu != null)
            {
                _titleScreenMenu.CareerButtonPressed -= OnCareerButtonPressed;
                _titleScreenMenu = null;
            }
        }

        private void OnCareerButtonPressed()
        {
            // The null check makes only the first press count, because it clears the menu field
            // before plugging onboarding in.
            if (_titleScreenMenu != null)
            {
                _titleScreenMenu.CareerButtonPressed -= OnCareerButtonPressed;
                _titleScreenMenu = null;
                PlugOnBoardingIfNeeded();
            }
        }

        /// <summary>
        /// CanStartOnBoarding returns true here, so base initialization runs; the runtime is then
        /// removed so no steps play until career is chosen.
        /// </summary>
        public override void Initialize()
        {
            if (!CanStartOnBoarding())
            {
                return;
            }
            base.Initialize();

            RemoveRuntime();

            GameModeManager.Instance.GameModeStarted += OnNewGameModeStarted;
            GameModeManager.Instance.GameModeLoadingStarted += OnGameModeLoadingStarted;
        }

        public void TriggerBeforeOnBoardingRaceStartEvent()
        {
            _beforeOnBoardingRaceStart?.Invoke();
        }

        protected override bool CanPlayStepsOrForceLoad()
        {
            return _canPlayStepsOrForceLoad;
        }

        protected override void OnDestroy()
        {
            // Unsubscribes only while a GameModeManager instance exists.
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnNewGameModeStarted;
                GameModeManager.Instance.GameModeLoadingStarted -= OnGameModeLoadingStarted;
            }
            
            if(_titleScreenMenu != null)
            {
                _titleScreenMenu.CareerButtonPressed -= OnCareerButtonPressed;
                _titleScreenMenu = null;
            }
            
            base.OnDestroy();
        }

        public override bool CanStartOnBoarding()
        {
            return true;
        }

        private void PlugOnBoardingIfNeeded()
        {
            // The flag guard stops a repeated plug from rebuilding an active runtime; any old
            // runtime is removed before a new one is built.
            if (!_canPlayStepsOrForceLoad)
            {
                RemoveRuntime();
                InitializeRuntime();
                _canPlayStepsOrForceLoad = true;
            }
        }
        
        private void UnplugOnBoardingIfNeeded()
        {
            if (_canPlayStepsOrForceLoad)
            {
                // The flag is cleared before the runtime is removed, so CanPlayStepsOrForceLoad
                // already reports false during removal.
                _canPlayStepsOrForceLoad = false;
                RemoveRuntime();
            }
        }
    }
}
