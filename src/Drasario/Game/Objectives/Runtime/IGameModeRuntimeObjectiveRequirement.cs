using UnityEngine;

namespace Drasario.Game.Objectives.Runtime
{
    /// <summary>
    /// Check if a GameMode is running
    /// Can retrieve it for use
    /// </summary>
    /// <typeparam name="T_Requirement">Requirement type</typeparam>
    /// <typeparam name="T_GameMode">Type of gamemode</typeparam>
    public abstract partial class IGameModeRuntimeObjectiveRequirement<T_Requirement, T_GameMode> : IBaseRuntimeObjectiveRequirement<T_Requirement>
        where T_Requirement : Requirements.IBaseRequirement
        where T_GameMode : Core.Game.IGameMode
    {
        #region Members
        private T_GameMode _gameMode = null;

        #endregion

        #region Properties
        protected T_GameMode GameMode => _gameMode;
        #endregion

        #region Constructor
        protected IGameModeRuntimeObjectiveRequirement(IObjective objective, T_Requirement requirement) : base(objective, requirement) { }

        #endregion 
        public override void Delete()
        {
            base.Delete();
            _gameMode = null;
        }

        protected abstract void OnTargetGameModeStarted();

        protected abstract void OnTargetGameModeStopped();

        /// <summary>
        /// Calls the start handler right away with the current game mode, so a mode that is already
        /// running is picked up without waiting for the event.
        /// </summary>
        public override void RegisterToEvents()
        {
            Core.Game.GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
            Core.Game.GameModeManager.Instance.GameModeStopped += OnGameModeStopped;

            OnGameModeStarted(Core.Game.GameModeManager.Instance.CurrentGameMode);
        }

        /// <summary>
        /// The stop handler runs even when the manager has no instance, with no current mode.
        /// </summary>
        public override void UnregisterFromEvents()
        {
            if (Core.Game.GameModeManager.HasInstance)
            {
                Core.Game.GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
                Core.Game.GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }

            OnGameModeStopped(Core.Game.GameModeManager.HasInstance ? Core.Game.GameModeManager.Instance.CurrentGameMode : null);
        }

        void OnGameModeStarted(Core.Game.IGameMode gameMode)
        {
            // Only a mode of the target type is tracked; the start callback fires once it is held.
            if (gameMode is T_GameMode targetGameMode)
            {
                _gameMode = targetGameMode;
                OnTargetGameModeStarted();
            }
        }

        void OnGameModeStopped(Core.Game.IGameMode gameMode)
        {
            // The stop callback fires only when a mode of the target type was being tracked. The
            // tracked mode is cleared in every case.
            if (gameMode is T_GameMode && _gameMode)
            {
                OnTargetGameModeStopped();
            }
            _gameMode = null;
        }
    }
}
