/*
 * Classifies a single-pointer gesture as a swipe. Callers mark its start and end positions.
 * PotentialSwipeEnded then checks the distance and average speed against the configured minimums,
 * plus one more check handled by the sampler built in the constructor, and reports the result to
 * the callback. Update only lets that sampler take its per-frame sample.
 */
using System;
using UnityEngine;
using Drasario.Core.Platforms;

namespace Drasario.Core.Inputs
{
    [Serializable]
    public class Swiper
    {
        /* ~Members~ */
        private Action<Vector2, Vector2, float, bool> _onSwipeCallback;
        private bool _swipeStarted;
        
        private Vector2 _swipeStartPosition = Vector2.zero;
        private float _swipeStartTime;
        
        private ISwiperSampler _swiperSampler;

        /* Configurables */
        [SerializeField]
        private float _swipeMinimalSpeed = 1;
        [SerializeField]
        private float _swipeMinimalDistance = 0.2f;
        public float MinimalSpeed { get => _swipeMinimalSpeed; set { _swipeMinimalSpeed = value; } }
        public float MinimalDistance { get => _swipeMinimalDistance; set { _swipeMinimalDistance = value; } }

        public float SwipeStartTime
        { get { return _swipeStartTime; } }

        /* Methods */
        public Swiper()
        {
            _swiperSampler = ISwiperSampler.InstantiateSpecializedSampler(this);
        }

        public void SetSwipeCallback(Action<Vector2, Vector2, float, bool> onSwipeCallback)
        {
            _onSwipeCallback = onSwipeCallback;
        }

        public void PotentialSwipeStarted(Vector2 position)
        {
            _swipeStartPosition = position;
            _swipeStartTime = Time.time;
            _swipeStarted = true;
        }
        public void PotentialSwipeEnded(Vector2 position)
        {
            bool swipeSuccess = false;
            Vector2 delta = position - _swipeStartPosition;
            float deltaTime = Time.time - _swipeStartTime;
            float magnitude = delta.magnitude;
            // Success needs a recorded start, a distance of at least MinimalDistance, an average
            // speed of at least MinimalSpeed, and the sampler's counter within ISwiperSampler's
            // static limit. Both minimums are converted through DeviceHelper.InchesToPixels.
            // Example: if the thresholds come to 40 and 200 pixels, moving 100 pixels in 0.25 s
            // gives 400 per second and succeeds.
            if (_swipeStarted
                && magnitude >= DeviceHelper.InchesToPixels(MinimalDistance) // enough distance for it to be considered a swipe
                && _swiperSampler._lowSpeedToleranceCounter <= ISwiperSampler._lowSpeedMaxToleranceTime // enough speed for it to be considered a quick swipe
                && magnitude / deltaTime >= DeviceHelper.InchesToPixels(MinimalSpeed)) // enough speed for it to be considered a quick swipe
            {
                swipeSuccess = true;
            }
            // optional callback is always called
            if (_onSwipeCallback != null)
            {
                // Invoked on failure too, with success false. Without a preceding start, the delta
                // is measured from the last recorded start position.
                _onSwipeCallback(_swipeStartPosition, delta, deltaTime, swipeSuccess);
            }

            // The start is cleared after each end, so a second end without a new start never
            // succeeds.
            _swipeStarted = false;
        }
        public void PotentialSwipeAbort()
        {
            // Clears the start without invoking the callback.
            _swipeStarted = false;
        }

        public void Update()
        {
            _swiperSampler?.Sample();
        }
    }
}
