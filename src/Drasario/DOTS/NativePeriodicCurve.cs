/*
 * Evaluates a curve repeatedly over time by mapping any time into the span from the first to the
 * last key of the source curve. It also reports whether the raw time fell below, inside or above
 * that span. It owns a NativeCurve, which Dispose releases.
 */
using System;
using Drasario.Common;
using UnityEngine;
using Unity.Collections;
using Unity.Mathematics;

namespace Drasario.DOTS
{
    public struct NativePeriodicCurve : IDisposable
    {
        public enum TimeAbscissaBound
        {
            InBounds,
            LowerThanTimeMin,
            UpperThanTimeMax
        }
        
        public static NativePeriodicCurve DEFAULT;
        
        internal NativeCurve NativeCurve;

        float _timeMin;
        float _timeMax;
        float _period;
        
        public bool Iscreated => NativeCurve.IsCreated;

        public float Period => _period;

        public NativePeriodicCurve(UnityEngine.AnimationCurve animationCurve, Allocator allocator = Allocator.Persistent)
        {
            this.NativeCurve = new NativeCurve(animationCurve, allocator);

            // The period is last key time minus first key time; a keyless curve gets period 0.
            if (animationCurve.length > 0)
            {
                _timeMin = animationCurve.keys[0].time;
                _timeMax = animationCurve.keys[animationCurve.length - 1].time;
                _period = _timeMax - _timeMin;
            }
            else
            {
                _timeMin = 0.0f;
                _timeMax = 0.0f;
                _period = 0.0f;
            }
            
            if (!NativeCurve.IsCreated)
            {
                IDrasarioLogger.LogError<DOTSRuntimeTags>("The curve has not been created");
            } 
        }

        public float Evaluate(float time, out NativePeriodicCurve.TimeAbscissaBound timeAbscissaBound)
        {
            timeAbscissaBound = NativePeriodicCurve.TimeAbscissaBound.InBounds;
            if (NativeCurve.IsCreated)
            {
                // With a zero period, such as a single key, the raw time is evaluated and the
                // bound stays InBounds.
                if (_period > 0.0f)
                {
                    return NativeCurve.Evaluate(ComputeEquivalentTime(time, out timeAbscissaBound));
                }
                return NativeCurve.Evaluate(time);
            }
            
            return 0.0f;
        }

        public void Dispose()
        {
            NativeCurve.Dispose();
        }

        float ComputeEquivalentTime(float time, out NativePeriodicCurve.TimeAbscissaBound timeAbscissaBound)
        {
            timeAbscissaBound = NativePeriodicCurve.TimeAbscissaBound.InBounds;
            if (time < _timeMin)
            {
                // The flag describes the raw time before it is wrapped.
                timeAbscissaBound = NativePeriodicCurve.TimeAbscissaBound.LowerThanTimeMin;
            }
            else if (time > _timeMax)
            {
                timeAbscissaBound = NativePeriodicCurve.TimeAbscissaBound.UpperThanTimeMax;
            }
            
            // Shifts time by whole periods into [_timeMin, _timeMin + _period). For example, with
            // keys at 1 and 3, time 6.5 gives ceil(-2.75) = -2 and maps to 2.5, while time 3 maps
            // to 1.
            return time + math.ceil(((_timeMin - time) / _period)) * _period;
        }
    }
}
