/*
 * Keeps a displayed total equal to a real value plus a volatile offset and pushes it to a
 * TextIncrementAnimation. Changes are animated only when no preventer is registered and either a
 * first value has been shown or _animateFirstValue is set; otherwise the text jumps straight to
 * the total. Volatile changes are not shown until UpdateUIIfPossible or a real-value change, and
 * removing the last preventer pushes the total again.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class TextIncrementableValue : MonoBehaviour
    {
        [SerializeField]
        private TextIncrementAnimation _textIncrementAnimation;

        [SerializeField]
        private bool _animateFirstValue = false;

        private int _realValue = 0;
        private int _volatileValue = 0;
        private bool _firstValueSetted = false;

        private Preventer<object> _updatePreventer = new Preventer<object>();

        public TextIncrementAnimation TextIncrementAnimation => _textIncrementAnimation;
        
        public void AddUpdatePreventer(object obj)
        {
            _updatePreventer?.Add(obj);
        }
        public void RemoveUpdatePreventer(object obj, bool allowAnimation = true)
        {
            if (_updatePreventer == null)
            {
                return;
            }

            // Only the change from non-empty to empty pushes the total again, so removing from an
            // already empty set does nothing.
            bool wasEmpty = _updatePreventer.IsEmpty();

            _updatePreventer.Remove(obj);

            if (_updatePreventer.IsEmpty() && !wasEmpty)
            {
                if (allowAnimation)
                {
                    _textIncrementAnimation.SetValueAnimated(_realValue + _volatileValue);
                }
                else
                {
                    _textIncrementAnimation.SetValue(_realValue + _volatileValue);
                }
            }
        }
        public void ClearPreventer()
        {
            _updatePreventer?.Delete();
        }

        public void SetValue(in int newValue)
        {
            int newTotalValue = newValue + _volatileValue;
            // Unchanged real values skip the update, except the very first one, which is shown
            // instantly as newValue.
            bool changed = _realValue != newValue;
            _realValue = newValue;

            if (!changed)
            {
                if (!_firstValueSetted)
                {
                    _textIncrementAnimation.SetValue(newValue);
                    _firstValueSetted = true;
                }
                return;
            }

            // Example, with no volatile offset and _animateFirstValue false: the first
            // SetValue(500) jumps to 500, and a later SetValue(700) animates from 500 to 700.
            if (IsAnimationNeeded())
            {   
                _firstValueSetted = true;
                _textIncrementAnimation.SetValueAnimated(newTotalValue);
            }
            else
            {   
                _firstValueSetted = true;
                _textIncrementAnimation.SetValue(newTotalValue);
            }
        }
        
        public void AddVolatileValue(int volatileValueToAdd)
        {
            _volatileValue += volatileValueToAdd;
        }
        public void RemoveVolatileValue(int volatileValueToRemove)
        {
            _volatileValue -= volatileValueToRemove;
        }
        public void ClearVolatileValue()
        {
            _volatileValue = 0;
        }

        /// <summary>
        /// Does not mark the first value as set, so it does not enable animation for later SetValue
        /// calls.
        /// </summary>
        public void UpdateUIIfPossible()
        {
            int newTotalValue = _realValue + _volatileValue;

            if (IsAnimationNeeded())
            {
                _textIncrementAnimation.SetValueAnimated(newTotalValue);
            }
            else
            {
                _textIncrementAnimation.SetValue(newTotalValue);
            }
        }

        
        private void OnDestroy()
        {
            if (_updatePreventer != null)
            {
                _updatePreventer.Delete();
                _updatePreventer = null;
            }
        }

        
        /// <summary>
        /// Also false after OnDestroy, once the preventer has been dropped.
        /// </summary>
        private bool IsAnimationNeeded()
        {
            return _updatePreventer != null && _updatePreventer.IsEmpty() && (_firstValueSetted || _animateFirstValue);
        }
    }
}
