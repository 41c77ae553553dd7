/*
 * Runs the pre-race countdown as a state machine that the caller advances by polling
 * UpdateCountDown each frame, from UNSTARTED to STARTED on request, then RUNNING, then FINISHED.
 * Elapsed time is summed from Time.deltaTime, and game-mode pause or resume, when allowed, toggles
 * a flag that halts that sum. The UI prefab loads through Addressables at construction and is
 * instantiated hidden under the game mode's UI root. It is shown on the first display refresh and
 * updated whenever the whole-second value changes. Finishing raises CountDownFinishedEvent, while
 * CountDownFiredEvent is only raised when OnCountdownFired is called.
 */
using UnityEngine;
using Drasario.Racing.UI;
using UnityEngine.AddressableAssets;
using Drasario.Common;
using System;
using Drasario.Core.Game;
using UnityEngine.ResourceManagement.AsyncOperations;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Game
{
    public class RaceCountDownModule : IRaceModeModule
    {
        private float _lastFrameTime;
        private bool _isCountDownPaused;
        private bool _allowPause;
        /// <summary>
        /// Sum of Time.deltaTime over unpaused RUNNING frames; reset to 0 in the STARTED pass.
        /// </summary>
        private float _accumulatedDelta;

        private CountDownState _countDownState = CountDownState.UNSTARTED;

        /// <summary>
        /// Default duration in seconds, replaced by the constructor parameter.
        /// </summary>
        private float _countDownDuration = 4f;
        private int _remainingSeconds = 4;
        /// <summary>
        /// Previous frame's whole-second value, compared so the UI is refreshed only when the
        /// number changes.
        /// </summary>
        private int _lastFrameRemainingSeconds = 4;
        
        private AssetReference _countDownUIAssetReference;
        private IRaceCountDownUI _countDownUI;
        
        private Action _countDownFiredEvent;
        private Action _countDownFinishedEvent;

        public event Action CountDownFiredEvent
        {
            add
            {
                // Removing first keeps a listener from being subscribed twice.
                _countDownFiredEvent -= value;
                _countDownFiredEvent += value;
            }

            remove
            {
                _countDownFiredEvent -= value;
            }
        }
        
        public event Action CountDownFinishedEvent
        {
            add
            {
                _countDownFinishedEvent -= value;
                _countDownFinishedEvent += value;
            }

            remove
            {
                _countDownFinishedEvent -= value;
            }
        }

        public float CountDownDurationInMs
        {
            // Seconds to milliseconds: a 4 s duration gives 4000.
            get { return _countDownDuration * 1000; }
        }

        public RaceCountDownModule(IGameMode gameMode, RaceCountDownModuleParameters parameters) : base(gameMode)
        {
            _countDownDuration = parameters.CountDownDuration;
            _allowPause = parameters.AllowPause;
            _countDownUIAssetReference = parameters.CountDownUI;

            if (_allowPause)
            {
                // Starts paused if the game is already paused when the module is created.
                _isCountDownPaused = BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.IsPaused();
            }
            
            // The load is asynchronous, so the UI may arrive after the countdown starts;
            // RefreshDisplay skips updates until then.
            LoadUI();
        }
        
        public override void Delete()
        {
            base.Delete();
            _countDownFinishedEvent = null;
            if (_countDownUI != null)
            {
                UnityEngine.Object.Destroy(_countDownUI.gameObject);
                _countDownUI = null;
            }
            
            // The asset is released only if it was actually loaded.
            if (_countDownUIAssetReference != null && _countDownUIAssetReference.RuntimeKeyIsValid() && _countDownUIAssetReference.Asset != null)
            {
                _countDownUIAssetReference.ReleaseAsset();
                _countDownUIAssetReference = null;
            }
        }

        public void StartCountDown()
        {
            // Only changes state; the timers are reset on the next UpdateCountDown call.
            _countDownState = CountDownState.STARTED;
        }

        public void HideCountdown()
        {
            if (_countDownUI != null)
                _countDownUI.Hide();
        }

        public void OnCountdownFired()
        {
            _countDownFiredEvent?.Invoke();
        }
        
        /// <summary>
        /// Updates the countdown, returns true if the count down is finished
        /// </summary>
        public bool UpdateCountDown()
        {
            switch (_countDownState)
            {
                case CountDownState.UNSTARTED:
                    break;
                
                case CountDownState.STARTED:
                    // The STARTED pass shows the current _remainingSeconds (4 before any run) and
                    // clears the elapsed time; the RUNNING passes then recompute the value from
                    // the duration.
                    _accumulatedDelta = 0;
                    _lastFrameTime = Time.realtimeSinceStartup;
                    _remainingSeconds = Mathf.FloorToInt(_remainingSeconds);
                    _lastFrameRemainingSeconds = _remainingSeconds;
                    RefreshDisplay();
                    _countDownState = CountDownState.RUNNING;
                    break;
                
                case CountDownState.RUNNING:
                    float currentTime = Time.realtimeSinceStartup;

                    // If the countdown is paused, we do not update it, and paused time does not
                    // count toward the total.
                    if (!_isCountDownPaused)
                    {
                        _accumulatedDelta += Time.deltaTime;
                        float remainingCountDownDuration = GetRemainingCountDownDuration();
                        
                        // Changes the display
                        _remainingSeconds = Mathf.CeilToInt(remainingCountDownDuration);
                        if (_remainingSeconds != _lastFrameRemainingSeconds)
                        {
                            RefreshDisplay();
                        }
                        _lastFrameRemainingSeconds = _remainingSeconds;

                        // Handling the end of the countdown
                        if (remainingCountDownDuration <= 0)
                        {
                            _countDownState = CountDownState.FINISHED;
                            _countDownFinishedEvent?.Invoke();
                            // The countdown is finished
                            return true;
                        }
                    }
                    _lastFrameTime = currentTime;
                    break;
                
                case CountDownState.FINISHED:
                    return true;
            }
            return false;
        }

        protected virtual float GetRemainingCountDownDuration()
        {
            // Virtual so derived modules can supply the remaining time another way; the base
            // subtracts elapsed unpaused time from the duration.
            return _countDownDuration - _accumulatedDelta;
        }

        public void Pause()
        {
            _isCountDownPaused = true;
        }
        
        public void Resume()
        {
            _isCountDownPaused = false;
            _lastFrameTime = Time.realtimeSinceStartup;
        }

        public override void OnGameModePaused()
        {
            base.OnGameModePaused();
            // When pausing is not allowed, the flag is never set by game-mode pause and elapsed
            // time keeps accumulating Time.deltaTime.
            if (_allowPause)
                Pause();
        }

        public override void OnGameModeResumed()
        {
            base.OnGameModeResumed();
            if (_allowPause)
                Resume();
        }

        private void RefreshDisplay()
        {
            if (_countDownUI != null)
            {
                // Shows the UI lazily, because InstantiateUI leaves it hidden.
                if (!_countDownUI.IsShown)
                    _countDownUI.Show();  
                
                _countDownUI.Refresh(_remainingSeconds);
            }
        }

        private void LoadUI()
        {
            if (_countDownUIAssetReference != null && _countDownUIAssetReference.RuntimeKeyIsValid())
            {
                // A reference whose asset is already loaded is not loaded again; the error is
                // logged and the method returns.
                if (_countDownUIAssetReference.Asset != null)
                {
                    Logger.LogError(GetType().Name, "The ui is already loaded");
                    return;
                }

                _countDownUIAssetReference.LoadAssetAsync<GameObject>().Completed += OnUILoaded;
            }
        }

        private void OnUILoaded(AsyncOperationHandle<GameObject> loadingOperationHandle)
        {
            // Detaches the handler from the handle once it has fired.
            loadingOperationHandle.Completed -= OnUILoaded;
            if (loadingOperationHandle.Status == AsyncOperationStatus.Succeeded)
            {
                InstantiateUI(loadingOperationHandle.Result);
                return;
            }

            // On failure no UI is created, so every display call stays a no-op.
            Logger.LogError(GetType().Name, "Could not load the countdown ui : " + loadingOperationHandle.OperationException);
        }

        private IRaceCountDownUI InstantiateUI(GameObject prefab)
        {
            // GetComponent only looks on the prefab instance's root object.
            IRaceCountDownUI raceCountDownUI = UnityEngine.Object.Instantiate(prefab, GameMode.UIRoot).GetComponent<IRaceCountDownUI>();
            if (raceCountDownUI == null)
            {
                Logger.LogError(GetType().Name, "Could not find the IRaceCountDownUI in the instantiated prefab");
            }

            _countDownUI = raceCountDownUI;
            // Hidden until RefreshDisplay shows it when the countdown starts.
            _countDownUI.Hide();
            return raceCountDownUI;
        }
        
        private enum CountDownState
        {
            UNSTARTED,
            STARTED,
            RUNNING,
            FINISHED
        }
        
       

        /// <summary>
        /// Conditional attribute: calls are removed at compile time unless COUNT_DOWN_DBG is
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("COUNT_DOWN_DBG")]
        private void DebugLog(string msg)
        {
            IDrasarioLogger.LogDebug<RacingTags.Countdown>(msg);
        }
    }
}
