/*
 * Serializable settings for a UI translation animation: timing mode, duration or speed, easing
 * curve and delay. GetDuration turns the timing mode into a duration, while the Duration and Speed
 * properties return the raw fields whatever the mode.
 */
using System;
using Drasario.Common.Tools;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Structure that groups parameters to manage the translation of a UI element.
    /// It allows you to adjust the duration, speed, curve and delay of translation animations.
    /// </summary>
    [Serializable]
    public class TranslationParameters
    {
        public enum TimerType
        {
            Duration,
            Speed
        }
 
        [SerializeField] private TimerType _timerType = TimerType.Duration;
        [SerializeField] private float _duration;
        [SerializeField] private float _speed;
        
        [SerializeField, AnimationCurveBuilder] private AnimationCurve _curve = new AnimationCurve();
        [SerializeField] private float _delay = 0;

        public float Duration => _duration;

        public float Speed => _speed;
        
        public AnimationCurve Curve => _curve;
        
        public float Delay => _delay;


        //-------------------------------------------------------------------------------------------------
        public float GetDuration(float distance = 0)
        {
            switch (_timerType)
            {
                case TimerType.Duration:
                    return _duration;
                case TimerType.Speed:
                    // Speed mode divides distance by speed, so a distance of 300 at speed 600
                    // gives 0.5; a zero speed or distance gives 0 rather than dividing.
                    return (_speed > 0 && distance > 0) ? distance / _speed : 0;
            }
            
            // Reached only for a value outside the enum's members, such as a cast integer.
            Logger.LogError(GetType().Name,$"Unknow TimerType {_timerType}");
            return 0;
        }
    }
}
