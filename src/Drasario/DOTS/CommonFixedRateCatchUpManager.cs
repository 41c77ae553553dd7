/*
 * Paces the fixed-step group with a clock that trails world elapsed time. Each frame's first call
 * sets a cap on fixed time: clock + max(catch-up limit, timestep) + last frame's leftover, also
 * limited by the frame delta while catch-up is off. Each later call pops the previous step's time,
 * then either advances one timestep and pushes that time, or stores the leftover and stops.
 * Resynchronizing snaps the clock to world time and drops the leftover.
 */
using UnityEngine;
using Unity.Core;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.DOTS
{
    public class CommonFixedRateCatchUpManager : IRateManager
    {
        internal const float MIN_FIXED_DELTA_TIME = 0.0001f; // Same as Unity Time class
        internal const float MAX_FIXED_DELTA_TIME = 10f; // We always catch-up at least with mono so we need to keep this value
        /// <summary>
        /// For example, 0 becomes 0.0001 and 20 becomes 10.
        /// </summary>
        public float Timestep
        {
            get { return _fixedTimestep; }
            set
            {
                _fixedTimestep = math.clamp(value, MIN_FIXED_DELTA_TIME, MAX_FIXED_DELTA_TIME);
            }
        }

        bool _catchUpTimeActivated;
        float _maxCatchupDeltaTime;
        float _fixedTimestep;
        double _lastFixedUpdateTime;
        long _fixedUpdateCount;
        /// <summary>
        /// Set while a step's time is pushed, so the next call pops it first and keeps this frame's
        /// cap instead of computing a new one.
        /// </summary>
        bool _didPushTime;
        double _maxFinalElapsedTime;
        double _timeRemainingFromlastFrame;

        public CommonFixedRateCatchUpManager(float fixedDeltaTime, float maxCatchupDeltaTime)
        {
            Timestep = fixedDeltaTime;
            _maxCatchupDeltaTime = maxCatchupDeltaTime;
        }

        void Synchronize(double worldElapsedTime)
        {
            _lastFixedUpdateTime = worldElapsedTime;
            _timeRemainingFromlastFrame = 0;
        }

        /// <summary>
        /// Any call with false resynchronizes, so the clock stays pinned to world time while
        /// catch-up is off.
        /// </summary>
        internal void SetCatchUpTimeActivated(bool value, double worldElapsedTime, bool forceSynchronize)
        {
            // When the desired catchup value has changed we need to resynchronize because of the lag threshold
            // OR
            // When the catchup value is false we need to resynchronize CatchupTime to never lag behind
            if ((_catchUpTimeActivated != value || value == false) || forceSynchronize)
            {
                Synchronize(worldElapsedTime);
            }
            _catchUpTimeActivated = value;
        }

        internal void SetMaxRateManagerCatchupDeltaTime(float maxCatchupDeltaTime)
        {
            _maxCatchupDeltaTime = maxCatchupDeltaTime;
        }

        public bool ShouldGroupUpdate(ComponentSystemGroup group)
        {
            float maxDeltaTime = math.max(_maxCatchupDeltaTime, _fixedTimestep);
            if (!_catchUpTimeActivated)
            {
                maxDeltaTime = math.min(maxDeltaTime, Time.deltaTime);
            }
            if (_didPushTime)
            {
                group.World.PopTime();
            }
            else
            {
                _maxFinalElapsedTime = _lastFixedUpdateTime + maxDeltaTime + _timeRemainingFromlastFrame;
                _timeRemainingFromlastFrame = 0;
            }
            var timeToLastUpdate = math.min(_maxFinalElapsedTime, group.World.Time.ElapsedTime);
            // The very first call runs a step at the current clock without waiting for a full
            // timestep of lag.
            if (_fixedUpdateCount != 0)
            {
                // For example, with clock 1.0, world time 1.05 and step 0.02, steps run at 1.02
                // and 1.04, then 0.01 is carried into the next frame's cap.
                if (timeToLastUpdate - _lastFixedUpdateTime >= _fixedTimestep)
                {
                    _lastFixedUpdateTime += _fixedTimestep;
                }
                else
                {
                    _timeRemainingFromlastFrame = timeToLastUpdate - _lastFixedUpdateTime;
                    _didPushTime = false;
                    return false;
                }
            }
            ++_fixedUpdateCount;
            group.World.PushTime(new TimeData(_lastFixedUpdateTime, _fixedTimestep));
            _didPushTime = true;
            return true;
        }
    }
}
