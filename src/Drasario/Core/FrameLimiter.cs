/*
 * Caps the frame rate either by setting Application.targetFrameRate once in Awake or, in
 * LateUpdate, by holding the main thread until 1/_targetFps seconds have passed since the previous
 * frame ended, sleeping for most of the wait and spinning on the real-time clock for the rest.
 */
using UnityEngine;
using System.Threading;
namespace Drasario.Core
{
    public class FrameLimiter : Singleton<FrameLimiter>
    {
        /// <summary>
        /// Milliseconds held back from the sleep and covered by the spin loop instead.
        /// </summary>
        private const int THREAD_SLEEP_SUBTRACTION = 5;

        [SerializeField]
        private FrameLimiterStrategy _frameLimiterStrategy;
    
        private float _deltaTime;
        private int _remainingTimeInt;
        private float _lastFrameTime;
        private float _targetFrameTime;
        
        [SerializeField]
        private bool _useFrameLimiter = true;
        [SerializeField]
        [Range (1, 200)]
        private float _targetFps = 30;
        
        protected override void Awake()
        {
            base.Awake();
            _targetFrameTime = 1f / _targetFps;
            if(_useFrameLimiter && _frameLimiterStrategy == FrameLimiterStrategy.ApplyOnUnitySettings)
            {
                Application.targetFrameRate = (int)_targetFps;
            }
        }
        
        private void LateUpdate()
        {
            if(_useFrameLimiter && _frameLimiterStrategy == FrameLimiterStrategy.ApplyOnLateUpdate)
            {
                _deltaTime = Time.realtimeSinceStartup - _lastFrameTime;
               
                if (_deltaTime * _targetFps < 1f)
                {
                    // At 30 fps with 10 ms elapsed, (0.0333 - 0.010) * 1000 floors to 23, so the
                    // thread sleeps 18 ms and spins for the rest.
                    _remainingTimeInt = Mathf.FloorToInt((1f / _targetFps - _deltaTime) * 1000f);

                    if (_remainingTimeInt > THREAD_SLEEP_SUBTRACTION)
                    {
                        Thread.Sleep(_remainingTimeInt - THREAD_SLEEP_SUBTRACTION);
                    }

                    do
                    {
                        _deltaTime = Time.realtimeSinceStartup - _lastFrameTime;
                    }
                    while (!(_deltaTime * _targetFps >= 1f));
                }
               
                // The timestamp is taken after the wait, so the next frame's budget starts from
                // here.
                _lastFrameTime = Time.realtimeSinceStartup;   
            }
        }

        internal enum FrameLimiterStrategy { ApplyOnLateUpdate, ApplyOnUnitySettings }
    }
}
