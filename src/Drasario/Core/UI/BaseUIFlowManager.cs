/*
 * Base for UI flow managers: on Awake it subscribes to GameModeManager.GameModeStopped, either at
 * once or after ManagerLoaded fires if no instance exists yet. Each stopped game mode then resets
 * MenuContextManager when one exists. Subclasses call PushFirstLevelContexts to mark the manager
 * initialized and raise OnInit.
 */
using UnityEngine.UI;
using UnityEngine;
using Drasario.Core.Game;
using UnityEngine.AddressableAssets;
using Drasario.Common;
using Drasario.Core.Localization;
using UnityEngine.SceneManagement;
using TMPro;

namespace Drasario.Core.UI {
    public abstract class BaseUIFlowManager : IGenericManager<BaseUIFlowManager> {
        
        protected bool _initialized = false;
        public bool Initialized { get { return _initialized; } }

        private System.Action _initializeEvent;

        /// <summary>
        /// Removing before adding means subscribing the same delegate twice still leaves one copy,
        /// so it runs once per initialization.
        /// </summary>
        public event System.Action OnInit
        {
            add
            {
                _initializeEvent -= value;
                _initializeEvent += value;
            }

            remove
            {
                _initializeEvent -= value;
            }
        }

        protected override void OnDestroy() {
            _initializeEvent = null;
            if (GameModeManager.HasInstance) {
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }
            base.OnDestroy();
        }
        
        protected override void Awake() {                
            base.Awake();
            if (GameModeManager.Instance != null) {
                RegisterToGameModeManager();
            } else {
                GameModeManager.ManagerLoaded += OnGameModeManagerAvailable;
            }
        }

        /// <summary>
        /// Unsubscribes itself first so a later ManagerLoaded cannot register OnGameModeStopped a
        /// second time.
        /// </summary>
        private void OnGameModeManagerAvailable(GameModeManager manager) {
            GameModeManager.ManagerLoaded -= OnGameModeManagerAvailable;
            RegisterToGameModeManager();
        }
        
        private void RegisterToGameModeManager() {
            GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
        }
        
        /// <summary>
        /// The flag is set before invoking, so listeners reading Initialized see true; listeners
        /// added later are not called and must check Initialized.
        /// </summary>
        protected virtual void PushFirstLevelContexts() {
            _initialized = true;
            if (_initializeEvent != null) {
                _initializeEvent.Invoke();
            }
        }
        
        private void OnGameModeStopped(IGameMode gameMode) {
            if (MenuContextManager.HasInstance) {
                MenuContextManager.Instance.Reset();
            }
        }
    }

    public abstract class BaseUIFlowManager<T> : BaseUIFlowManager where T : MenuContextManager {
        
        /// <summary>
        /// Stays null until a subclass assigns it.
        /// </summary>
        protected IGameMode _gameMode;
        public IGameMode GameMode { get { return _gameMode; } }
    }
}
