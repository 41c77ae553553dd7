/*
 * Tracks PlayGo progress through an IPlayGoHandler and raises PlayGoFinished once the handler
 * reports finished. Awake creates a DefaultPlayGoHandler and awaits Initialize. Update does
 * nothing until Initialize succeeds, then polls the handler every _framesBeforeUpdate frames and
 * refreshes Progress. OnApplicationFocus rechecks the finished state when focus returns, and
 * OnDestroy awaits Terminate before deleting the handler.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.PlayGo
{
    public sealed class PlayGoManager: IGenericManager<PlayGoManager>
    {
        public bool IsInitialized => _isInitialized;

        public IPlayGoHandler Handler => _handler;
        public float Progress => _progress;
        public string LocalizationKey => _localizationKey;

        public event Action PlayGoFinished
        {
            add
            {
                // Removing before adding keeps each delegate subscribed at most once, so repeated
                // subscriptions still get a single call.
                _playGoFinishedEvent -= value;
                _playGoFinishedEvent += value;
            }
            remove => _playGoFinishedEvent -= value;
        }

        
        /// <summary>
        /// How many frame to wait before update.
        /// </summary>
        [SerializeField]
        private int _framesBeforeUpdate = 60;

        private IPlayGoHandler _handler = null;

        private bool _isInitialized = false;
        private float _progress = 0.0f;	
        private int _frameCount = 0;
        /// <summary>
        /// Guards the event so it is raised at most once while the handler stays finished.
        /// </summary>
        private bool _wasFinished = false;

        private Action _playGoFinishedEvent = null;

        /// <summary>
        /// The localization key when bundle is in progress.
        /// </summary>
        [SerializeField]
        private string _localizationKey = "TOOLTIP_PLAYGO";

        protected override async void OnDestroy()
        {
            // Awaiting Terminate first lets the handler shut down before Delete is called on it.
            await Terminate();

            if(_handler != null)
            {
                _handler.Delete();
                _handler = null;
            }

            base.OnDestroy();
        }

        protected override async void Awake()
        {
            base.Awake();

            _handler = new DefaultPlayGoHandler();

            // Initialize.
            await Initialize();
        }

        private void Update()
        {
            if (!_isInitialized
                || _handler ==  null)
            {
                return;
            }

            if (_handler.IsFinished())
            {
                // Once finished, the countdown stops and the handler is no longer polled.
                if (!_wasFinished)
                {
                    _wasFinished = true;
                    _playGoFinishedEvent?.Invoke();
                }
                return;
            }

            // Count every frame the time elapsed.
            _frameCount--;

            // Update when needed.
            if(_frameCount > 0)
            {
                return;
            }

            // _frameCount starts at 0, so the first initialized Update takes it to -1 and polls at
            // once; after that, with the default of 60, polling happens every 60th frame.
            _frameCount = _framesBeforeUpdate;

            // Update handler.
            if(_handler != null)
            {
                _handler.Update();
                _handler.UpdateInfo();
            }

            // Update progress.
            _progress = _handler.GetProgress();

            if (_handler.IsFinished())
            {
                _wasFinished = true;
                _playGoFinishedEvent?.Invoke();
            }
        }

        public void OnApplicationFocus(bool focus)
        {
            if (!_isInitialized
                || _handler == null)
            {
                return;
            }

            bool isFinished = _handler.IsFinished();

            if (!focus)
            {
                // Losing focus only records the current state; on regaining focus the event is
                // raised if the handler finished since that record.
                _wasFinished = isFinished;
                return;
            }

            // Update.
            if(isFinished
            && !_wasFinished)
            {
                _wasFinished = true;
                _playGoFinishedEvent?.Invoke();
            }
        }

        public async Task<bool> Terminate()
        {
            if(!_isInitialized
            || _handler == null)
            {
                return false;
            }

            bool isTerminated = await _handler.Terminate();

            // _isInitialized is cleared whatever the handler returns, so Update stops and
            // Initialize may run again.
            _isInitialized = false;

            return isTerminated;
        }

        public async Task<bool> Initialize()
        {
            if (_isInitialized
            ||  _handler == null)
            {
                return false;
            }

            bool isInitialized = await _handler.Initialize();

            if (isInitialized)
            {
                // Update handler.
                _handler.Update();

                // Update information.
                await _handler.UpdateInfo();

                // Update progress and finish state.
                _progress = _handler.GetProgress();
                // Seeded from the handler, so a PlayGo already finished at initialization never
                // raises the event; callers check IsFinished for that case.
                _wasFinished = _handler.IsFinished();

                // Initialization is a success.
                _isInitialized = true;
            }

            return isInitialized;
        }

        public bool IsFinished()
        {
            // False when there is no handler, as before Awake and after OnDestroy.
            return _handler != null && _handler.IsFinished(); ;
        }
    }
}
