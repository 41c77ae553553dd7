/*
 * Turns per-frame samples from a set of touch samplers into gesture events: raw touch updates,
 * potential tap starts, taps, double taps and holds. Update must run once per frame; it samples
 * each slot, keys per-finger gesture state by the finger id the sampler reports, sends Began and
 * ended phases to tap detection and the phases in between to hold detection, then drops finger
 * entries that no sampler reports any more. Thresholds are serialized, with move limits in inches
 * converted to pixels through DeviceHelper and durations in seconds of Time.time. Queries read
 * either by slot index or by finger id, the latter going through the per-finger state to find the
 * slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Core.Platforms;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Inputs
{
    [Serializable]
    public class Toucher : IDeletable
    {
        /// <summary>
        /// Number of sampler slots created up front; Update appends more when the device reports
        /// more touches.
        /// </summary>
        private const int MULTI_TOUCH_COUNT = 5;
        /// <summary>
        /// Phase returned by the phase getters when no sampler matches.
        /// </summary>
        private const TouchPhase DEFAULT_TOUCH_PHASE = TouchPhase.Canceled;

        /// <summary>
        /// Single-subscriber handlers: each setter replaces the previous one, and a null handler is
        /// simply skipped.
        /// </summary>
        private Action<TouchData> _onTouchCallback = null;
        private Action<Vector2> _onTapCallback = null;
        private Action<Vector2> _onPotentialTapStartCallback = null;
        private Action<Vector2> _onDoubleTapCallback = null;
        private Action<Vector2> _onHoldCallback = null;

        /// <summary>
        /// Longest press, in seconds, that still ends as a tap.
        /// </summary>
        [SerializeField]
        private float _tapMaxDuration = 0.2f;
        public float TapMaxDuration { get { return _tapMaxDuration; } }

        /// <summary>
        /// Largest distance in inches between press and release that still counts as a tap; it is
        /// also the radius a finger must stay within for a hold.
        /// </summary>
        [SerializeField]
        private float _tapMaxMove = 0.2f;
        public float TapMaxMove { get { return _tapMaxMove; } }
        
        /// <summary>
        /// Longest gap in seconds between the end of one tap and the end of the next for the pair
        /// to form a double tap.
        /// </summary>
        [SerializeField]
        private float _doubleTapMaxDelay = 0.4f;
        public float DoubleTapMaxDelay { get { return _doubleTapMaxDelay; } }

        /// <summary>
        /// Largest distance in inches between the end positions of the two taps of a double tap.
        /// </summary>
        [SerializeField]
        private float _doubleTapMaxMove = 0.2f;
        public float DoubleTapMaxMove { get { return _doubleTapMaxMove; } }

        /// <summary>
        /// Seconds a finger must stay within TapMaxMove of its press point before the hold handler
        /// fires.
        /// </summary>
        [SerializeField]
        private float _holdDuration = 0.4f;
        public float HoldDuration { get { return _holdDuration; } }

        /// <summary>
        /// Slot-indexed samplers; the list index is the samplerIndex stored in
        /// SamplerRuntimeValues.
        /// </summary>
        private List<IToucherSampler> _toucherSamplers = new List<IToucherSampler>(MULTI_TOUCH_COUNT);
        /// <summary>
        /// Per-finger gesture state, created the first time Update sees a finger and removed once
        /// no sampler reports it.
        /// </summary>
        private Dictionary<int, SamplerRuntimeValues> _samplerValuesByFingerId = new Dictionary<int, SamplerRuntimeValues>(MULTI_TOUCH_COUNT); //fingerId : values
        /// <summary>
        /// Scratch copy of the finger id keys, so entries can be removed from the dictionary while
        /// looping over them.
        /// </summary>
        private List<int> _fingersIdsToRemove = new List<int>(MULTI_TOUCH_COUNT * 2);
        /// <summary>
        /// Free list of SamplerRuntimeValues, handed out by AcquireSamplerValues and refilled by
        /// ReleaseSamplerValue.
        /// </summary>
        private List<SamplerRuntimeValues> _samplerValuesPool = new List<SamplerRuntimeValues>(MULTI_TOUCH_COUNT);

        /// <summary>
        /// One TouchData instance is reset and passed to the touch handler for every touch, so a
        /// handler that keeps the reference sees it overwritten by the next touch.
        /// </summary>
        private TouchData _currentTouchData = new TouchData();

        public Toucher()
        {
            // Creates one sampler per slot, the slot index doubling as its touch index, and sizes
            // the removal list and the pool to match.
            for (int i = 0; i < MULTI_TOUCH_COUNT; i++)
            {
                IToucherSampler newToucherSampler = IToucherSampler.InstantiateSpecializedSampler(this, i);
                if (newToucherSampler != null)
                {
                    _toucherSamplers.Add(newToucherSampler);
                    // Placeholders only; Update clears this list before filling it.
                    _fingersIdsToRemove.Add(-1);
                    _samplerValuesPool.Add(new SamplerRuntimeValues());
                }
            }
        }

        /// <summary>
        /// Gesture state for one finger: the press that may become a tap, the last accepted tap for
        /// double-tap matching, whether a hold can still fire, and the slot currently reporting the
        /// finger.
        /// </summary>
        private class SamplerRuntimeValues
        {
            public void Reset()
            {
                tapStarted = false;
                tapStartPosition = Vector2.zero;
                tapStartTime = 0;
                lastGoodTapTime = 0f;
                lastGoodTapPosition = Vector2.zero;

                // Hold is re-armed and the slot link points nowhere; int.MaxValue is past every
                // slot index, so GetToucherSamplerByIndex returns null for it.
                holdStarted = true;
                samplerIndex = int.MaxValue;
            }

            public bool tapStarted = false;
            public Vector2 tapStartPosition;
            public float tapStartTime;

            public float lastGoodTapTime;
            public Vector2 lastGoodTapPosition;
            
            public bool holdStarted = true;
            
            public int samplerIndex = int.MaxValue;
        }

        /// <summary>
        /// Drops every handler and empties and nulls every collection; afterwards the getters
        /// return their fallback values because the lookups check for null collections.
        /// </summary>
        public void Delete()
        {
            _onTouchCallback = null;
            _onTapCallback = null;
            _onPotentialTapStartCallback = null;
            _onDoubleTapCallback = null;
            _onHoldCallback = null;

            if (_toucherSamplers != null)
            {
                _toucherSamplers.Clear();
                _toucherSamplers = null;
            }

            if (_samplerValuesByFingerId != null)
            {
                _samplerValuesByFingerId.Clear();
                _samplerValuesByFingerId = null;
            }

            if (_fingersIdsToRemove != null)
            {
                _fingersIdsToRemove.Clear();
                _fingersIdsToRemove = null;
            }

            if (_samplerValuesPool != null)
            {
                _samplerValuesPool.Clear();
                _samplerValuesPool = null;
            }
            _currentTouchData = null;
        }
        
        public void SetTouchCallback(Action<TouchData> onTouchCallback)
        {
            _onTouchCallback = onTouchCallback;
        }

        public void SetPotentialTapStartCallback(Action<Vector2> onTapCallback)
        {
            _onPotentialTapStartCallback = onTapCallback;
        }

        public void SetTapCallback(Action<Vector2> onTapCallback)
        {
            _onTapCallback = onTapCallback;
        }

        public void SetDoubleTapCallback(Action<Vector2> onDoubleTapCallback)
        {
            _onDoubleTapCallback = onDoubleTapCallback;
        }

        public void SetHoldCallback(Action<Vector2> onHoldCallback)
        {
            _onHoldCallback = onHoldCallback;
        }

        /// <summary>
        /// Returns the count from slot 0's sampler, which for the Windows samplers is the shared
        /// count of active touches, or -1 when there are no samplers.
        /// </summary>
        public int GetTouchCount()
        {
            if (_toucherSamplers != null && _toucherSamplers.Count > 0)
                return _toucherSamplers[0].GetTouchCount();

            Logger.LogWarning(GetType().Name, "Can't get touch count, No toucher Sampler");
            return -1;
        }

        /// <summary>
        /// Reads the slot at this list index; an out-of-range index logs and yields zero.
        /// </summary>
        public Vector2 GetTouchPosition(int index)
        {
            IToucherSampler toucherSampler = GetToucherSamplerByIndex(index);
            if (toucherSampler != null)
                return toucherSampler.GetTouchPosition();

            Logger.LogWarning(GetType().Name, "Can't get touch position for index " + index);
            return Vector2.zero;
        }

        public Vector2 GetTouchDeltaPosition(int index)
        {
            IToucherSampler toucherSampler = GetToucherSamplerByIndex(index);
            if (toucherSampler != null)
                return toucherSampler.GetTouchDeltaPosition();

            Logger.LogWarning(GetType().Name, "Can't get touch delta position for index " + index);
            return Vector2.zero;
        }

        public TouchPhase GetTouchPhase(int index)
        {
            IToucherSampler toucherSampler = GetToucherSamplerByIndex(index);
            if (toucherSampler != null)
                return toucherSampler.GetTouchPhase();

            Logger.LogWarning(GetType().Name, "Can't get touch phase, No toucher Sampler for index " + index);
            return DEFAULT_TOUCH_PHASE;
        }

        public int GetTouchFingerId(int index)
        {
            IToucherSampler toucherSampler = GetToucherSamplerByIndex(index);
            if (toucherSampler != null)
                return toucherSampler.GetFingerId();

            Logger.LogWarning(GetType().Name, "Can't get touch finger Id for index " + index);
            return -1;
        }

        /// <summary>
        /// Looks up the finger's stored slot index and reads that sampler, so it fails for fingers
        /// Update has not yet seen or has already removed.
        /// </summary>
        public Vector2 GetTouchPositionByFingerId(int fingerId)
        {
            IToucherSampler toucherSampler = GetToucherSamplerByFingerId(fingerId);
            if (toucherSampler != null)
                return toucherSampler.GetTouchPosition();

            Logger.LogWarning(GetType().Name, "Can't get touch position by finger Id " + fingerId);
            return Vector2.zero;
        }

        public Vector2 GetTouchDeltaPositionByFingerId(int fingerId)
        {
            IToucherSampler toucherSampler = GetToucherSamplerByFingerId(fingerId);
            if (toucherSampler != null)
                return toucherSampler.GetTouchDeltaPosition();

            Logger.LogWarning(GetType().Name, "Can't get touch delta position by finger Id " + fingerId);
            return Vector2.zero;
        }

        public TouchPhase GetTouchPhaseByFingerId(int fingerId)
        {
            IToucherSampler toucherSampler = GetToucherSamplerByFingerId(fingerId);
            if (toucherSampler != null)
                return toucherSampler.GetTouchPhase();

            Logger.LogWarning(GetType().Name, "Can't get touch phase position by finger Id " + fingerId);
            return DEFAULT_TOUCH_PHASE;
        }

        /// <summary>
        /// Called on a Began phase: records where and when the press started, arms both tap and
        /// hold detection, then notifies the potential-tap handler.
        /// </summary>
        public void PotentialTapStarted(int fingerId, Vector2 position)
        {
            SamplerRuntimeValues samplerValues = GetSamplerValuesByFingerId(fingerId);

            if (samplerValues == null)
            {
                Logger.Log(GetType().Name, "PotentialTapStarted - No Sampler runtime value for finger " + fingerId);
                return;
            }

            samplerValues.tapStartPosition = position;
            samplerValues.tapStartTime = Time.time;
            samplerValues.tapStarted = true;
            samplerValues.holdStarted = true;

            if (_onPotentialTapStartCallback != null)
            {
                _onPotentialTapStartCallback(position);
            }
        }

        /// <summary>
        /// Called when a touch's phase is over. A tap needs the release within TapMaxMove inches of
        /// the press and at most TapMaxDuration seconds after it; with defaults, a 0.15 s press
        /// moved 0.1 inch is a tap and a 0.3 s press is not.
        /// </summary>
        public void PotentialTapEnded(int fingerId, Vector2 position)
        {
            SamplerRuntimeValues samplerValues = GetSamplerValuesByFingerId(fingerId);
            
            if (samplerValues == null)
            {
                Logger.Log(GetType().Name, "PotentialTapEnded - No Sampler runtime value for finger " + fingerId);
                return;
            }

            // A press already cancelled by a hold, or never started, skips straight to clearing
            // the flag.
            if (samplerValues.tapStarted)
            {
                float tapEndedTime = Time.time;
                float tapDuration = tapEndedTime - samplerValues.tapStartTime;
                if (Vector2.Distance(position, samplerValues.tapStartPosition) <= DeviceHelper.InchesToPixels(TapMaxMove) && tapDuration <= TapMaxDuration)
                {
                    //Do TAP
                    if (_onTapCallback != null)
                    {
                        // Every accepted tap fires the tap handler first, so a double tap is
                        // reported as tap, tap, then double tap.
                        _onTapCallback(position);
                    }

                    //See if double Tap available
                    if (tapEndedTime - samplerValues.lastGoodTapTime <= DoubleTapMaxDelay &&  Vector2.Distance(position, samplerValues.lastGoodTapPosition) <= DeviceHelper.InchesToPixels(DoubleTapMaxMove))
                    {
                        //Do Double tap
                        if (_onDoubleTapCallback != null)
                        {
                            // With defaults, taps ending at t=1.0 and t=1.3 close together are 0.3
                            // s apart, within 0.4, so the second one also fires the double tap.
                            _onDoubleTapCallback(position);
                        }

                        //Reset to avoid triple collision
                        samplerValues.lastGoodTapTime = 0;
                    }
                    else
                    {
                        //Reminder last good to potentially do double tap after
                        samplerValues.lastGoodTapTime = tapEndedTime;
                        // This stored tap is the one the next accepted tap is matched against.
                        samplerValues.lastGoodTapPosition = position;
                    }
                }
            }

            //reset tap started flag
            samplerValues.tapStarted = false;
        }

        /// <summary>
        /// Cancels the pending tap so its eventual release fires nothing; Update calls it just
        /// before firing a hold.
        /// </summary>
        public void PotentialTapAbort(int fingerId)
        {
            SamplerRuntimeValues samplerValues = _samplerValuesByFingerId[fingerId];

            if (samplerValues == null)
            {
                Logger.LogWarning(GetType().Name, "PotentialTapAbort - No Sampler runtime value for finger " + fingerId);
                return;
            }
            samplerValues.tapStarted = false;
        }

        /// <summary>
        /// Must be called once per frame; sampling and every gesture callback happen here, in slot
        /// order.
        /// </summary>
        public void Update()
        {
            //check if Device have Potential new touch device
            int trackableTouchCount = Input.touchSupported ? Input.touchCount : _toucherSamplers.Count;
            
            //Potentialy add new touch sampler
            int missingTouchers = Mathf.Max(0, trackableTouchCount - _toucherSamplers.Count);
            // When the device reports more touches than there are slots, new samplers are appended
            // with the next slot index as their touch index.
            if (missingTouchers > 0)
            {
                for (int i = 0; i < missingTouchers; i++)
                {
                    _toucherSamplers.Add(IToucherSampler.InstantiateSpecializedSampler(this, _toucherSamplers.Count));
                }           
            }

            for (int samplerIndex = 0; samplerIndex < trackableTouchCount; samplerIndex++)
            {
                IToucherSampler relevantToucherSampler = GetToucherSamplerByIndex(samplerIndex);
                if (relevantToucherSampler == null)
                {
                    Logger.Log(GetType().Name, "Index skipped - No toucher sampler for index " + samplerIndex);
                    continue;
                }
                
                // Sampling first refreshes the slot so the finger id and phase read below belong
                // to this frame.
                relevantToucherSampler.Sample();

                int currentSamplerfingerId = relevantToucherSampler.GetFingerId();

                SamplerRuntimeValues relevantSamplerValues;
                // A finger seen for the first time gets fresh state, with holdStarted already
                // true.
                if (_samplerValuesByFingerId.TryGetValue(currentSamplerfingerId, out relevantSamplerValues) == false)
                {
                    relevantSamplerValues = new SamplerRuntimeValues();
                    _samplerValuesByFingerId.Add(currentSamplerfingerId, relevantSamplerValues);
                }

                if (relevantToucherSampler.IsTouching())
                {
                    TouchPhase currentPhase = relevantToucherSampler.GetTouchPhase();
                    Vector2 currentPosition = relevantToucherSampler.GetTouchPosition();

                    // Keeps the finger-to-slot link current so lookups by finger id and the
                    // cleanup below find the right sampler.
                    if (relevantSamplerValues.samplerIndex != samplerIndex)
                        relevantSamplerValues.samplerIndex = samplerIndex;

                    // Began arms tap and hold, an over phase judges the tap, and any other phase
                    // runs the hold check while a hold is still possible.
                    if (currentPhase == TouchPhase.Began)
                    {
                        PotentialTapStarted(currentSamplerfingerId, currentPosition);
                    }
                    else if (currentPhase.IsOver())
                    {
                        PotentialTapEnded(currentSamplerfingerId, currentPosition);
                    }
                    else if (relevantSamplerValues.holdStarted)
                    {
                        //Stationary check distance
                        if (Vector2.SqrMagnitude(currentPosition - relevantSamplerValues.tapStartPosition) <= Mathf.Pow(DeviceHelper.InchesToPixels(TapMaxMove), 2))
                        {
                            //Check duration
                            if (Time.time - relevantSamplerValues.tapStartTime >= HoldDuration)
                            {
                                // The distance test above compares squared lengths to avoid a
                                // square root. With defaults, a finger pressed at t=2.0 and kept
                                // within 0.2 inch fires the hold on the first frame at or after
                                // t=2.4; the tap is cancelled first so its release fires no tap.
                                PotentialTapAbort(currentSamplerfingerId);

                                //Do Hold
                                if (_onHoldCallback != null)
                                {
                                    _onHoldCallback(currentPosition);
                                }
                                relevantSamplerValues.holdStarted = false; //put one time until next valide started
                            }
                        }
                        else
                        {
                            // Leaving the radius disables the hold for the rest of this press,
                            // even if the finger comes back.
                            relevantSamplerValues.holdStarted = false;
                        }
                    }

                    // The raw touch handler fires for every touching slot, after any gesture
                    // handlers for the same frame.
                    if (_onTouchCallback != null && _currentTouchData != null)
                    {
                        _currentTouchData.Reset( currentSamplerfingerId,
                                                 currentPosition,
                                                 relevantToucherSampler.GetTouchDeltaPosition(),
                                                 currentPhase,
                                                 relevantToucherSampler.GetPressure());
                        _onTouchCallback( _currentTouchData );
                    }                    
                }
            }
            
            //Check if any fingerIds left hasn't been seen this frame
            if (_samplerValuesByFingerId.Count > trackableTouchCount)
            {
                _fingersIdsToRemove.Clear();
                // Cleanup runs only when more fingers are stored than touches are trackable; the
                // keys are copied first so Remove can be called inside the loop.
                _fingersIdsToRemove.AddRange(_samplerValuesByFingerId.Keys);

                int samplerCount = _toucherSamplers.Count;
                for (int i = 0; i < _fingersIdsToRemove.Count; i++)
                {
                    int potentialFingerId = _fingersIdsToRemove[i];

                    SamplerRuntimeValues relevantSamplerValue = GetSamplerValuesByFingerId(potentialFingerId);
                    if (relevantSamplerValue == null)
                    {
                        Logger.LogWarning(GetType().Name, "no sampler value for finger " + potentialFingerId);
                        continue;
                    }

                    IToucherSampler currentSampler = GetToucherSamplerByIndex(relevantSamplerValue.samplerIndex);
                    // An entry goes back to the pool when its slot index is past the sampler list
                    // or that slot now reports a different finger id.
                    if (relevantSamplerValue.samplerIndex >= samplerCount || currentSampler.GetFingerId() != potentialFingerId)
                    {
                        ReleaseSamplerValue(relevantSamplerValue);
                        _samplerValuesByFingerId.Remove(potentialFingerId);
                    }
                }
            }
        }

        /// <summary>
        /// Pops the last pooled instance, creating one first if the pool is empty.
        /// </summary>
        SamplerRuntimeValues AcquireSamplerValues()
        {
            if (_samplerValuesPool.Count <= 0)
                _samplerValuesPool.Add(new SamplerRuntimeValues());
            
            int lastIndex = _samplerValuesPool.Count - 1;

            SamplerRuntimeValues returnValue = _samplerValuesPool[lastIndex];
            _samplerValuesPool.RemoveAt(lastIndex);

            return returnValue;
        }

        /// <summary>
        /// Resets before pooling so a reused instance starts with no pending tap, no slot and the
        /// hold armed.
        /// </summary>
        void ReleaseSamplerValue(SamplerRuntimeValues samplerValue)
        {
            samplerValue.Reset();
            _samplerValuesPool.Add(samplerValue);
        }

        /// <summary>
        /// Returns null, with a warning, for a null list or an index outside it.
        /// </summary>
        private IToucherSampler GetToucherSamplerByIndex(int index)
        {
            if(_toucherSamplers == null || index < 0 || index >= _toucherSamplers.Count)
            {
                Logger.LogWarning(GetType().Name, "No get toucher Samplers for index " + index);
                return null;
            }
            
            return _toucherSamplers[index];
        }

        /// <summary>
        /// Returns null, with a warning, when the finger has no stored state.
        /// </summary>
        private SamplerRuntimeValues GetSamplerValuesByFingerId(int fingerId)
        {
            if(_samplerValuesByFingerId == null || !_samplerValuesByFingerId.ContainsKey(fingerId))
            {
                Logger.LogWarning(GetType().Name, "No Sampler Values for finger " + fingerId);
                return null;
            }
            return _samplerValuesByFingerId[fingerId];
        }

        /// <summary>
        /// Resolves finger id to stored slot index to sampler, returning null if either step fails.
        /// </summary>
        private IToucherSampler GetToucherSamplerByFingerId(int fingerId)
        {
            SamplerRuntimeValues samplerValues = GetSamplerValuesByFingerId(fingerId);
            if(samplerValues == null)
            {
                Logger.LogWarning(GetType().Name, "Can't get toucher sampler for finger Id " + fingerId);
                return null;
            }

            return GetToucherSamplerByIndex(samplerValues.samplerIndex);
        }

        /// <summary>
        /// Calls to this method, including building its argument, are removed at compile time
        /// unless TOUCH_DBG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("TOUCH_DBG")]
        void Log(string msg)
        {
            Logger.Log("Toucher", msg);
        }

        [System.Diagnostics.Conditional("TOUCH_DBG")]
        void LogError( string msg )
        {
            Logger.LogError("Toucher", msg);
        }
    }
}
