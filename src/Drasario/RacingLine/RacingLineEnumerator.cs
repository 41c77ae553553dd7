/*
 * Walks the items of a RacingLine forward or backward, optionally between a first and a last item,
 * and counts laps each time a closed line wraps. The same object is both the enumerable and its
 * enumerator: GetEnumerator resets and returns itself, so two loops over one instance share
 * position and lap count. After a reset, the first move lands on the range's limit item or,
 * without one, on the line's own first or last item.
 */
using System.Collections;
using System.Collections.Generic;

namespace Drasario.RacingLine
{
    public class RacingLineEnumerator<T> : IEnumerable<T>, IEnumerator<T> where T : RacingLineItem
    {
        //Const
        private RacingLine _racingLine = null;
        private T _firstItem = null;
        private T _lastItem = null;

        //Local
        private T _currentItem = null;
        /// <summary>
        /// Net number of wraps. MoveNext raises it, MovePrevious lowers it, and only Reset clears
        /// it.
        /// </summary>
        private int _lapCount = 0;

        /// <summary>
        /// Without limit items, nothing stops a walk on a closed line. MoveNext and MovePrevious
        /// keep wrapping and returning true, so a foreach does not end on its own.
        /// </summary>
        internal RacingLineEnumerator(RacingLine racingLine)
        {
            this._racingLine = racingLine;
            Reset();
        }

        internal RacingLineEnumerator(RacingLine racingLine, T firstItem, T lastItem)
        {
            this._racingLine = racingLine;
            this._firstItem = firstItem;
            this._lastItem = lastItem;
            Reset();
        }

        public T FirstItem { get => _firstItem; }
        public T LastItem { get => _lastItem; }

        object IEnumerator.Current => _currentItem;

        public T Current { get => _currentItem; set => _currentItem = value; }

        //Interface
        public bool IsAtFirstItem => _firstItem != null && _currentItem == _firstItem;
        public bool IsAtLastItem => _lastItem != null && _currentItem == _lastItem;
        public bool IsAtLimitItem => IsAtFirstItem || IsAtLastItem;
        public int LapCount => _lapCount;

        public IEnumerator<T> GetEnumerator()
        {
            Reset();
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        
        /// <summary>
        /// Move to the previous racing line item
        /// </summary>
        /// <returns> if we can or not move to the previous racing line item </returns>
        public bool MovePrevious()
        {
            if (_currentItem == null)
            {
                _currentItem = _lastItem != null ? _lastItem : (T)_racingLine.LastItem;
            }
            else 
            {
                if (IsAtFirstItem)
                    return false;

                // Mirrors the forward wrap: from FirstItem the walk goes to LastItem.PreviousItem,
                // skipping LastItem, and LapCount drops by one.
                if (_currentItem == _racingLine.FirstItem)
                {
                    if (_racingLine.IsClosed)
                    {
                        _currentItem = (T)_racingLine.LastItem.PreviousItem;
                        _lapCount--;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    _currentItem = (T)_currentItem.PreviousItem;
                }
            }
            return true;
        }

        /// <summary>
        /// Move to the next racing line item
        /// </summary>
        /// <returns> if we can or not move to the next racing line item </returns>
        public bool MoveNext()
        {
            if (_currentItem == null)
            {
                _currentItem = _firstItem != null ? _firstItem : (T)_racingLine.FirstItem;
            }
            else 
            {
                // The limit check comes before the wrap, so a last item equal to the line's
                // LastItem ends the walk there without wrapping.
                if (IsAtLastItem)
                    return false;

                // Wrapping skips FirstItem. On a closed line A, B, C, D with D last, MoveNext from
                // D goes to B and LapCount becomes 1. A is reached only as the first item after a
                // reset.
                if (_currentItem == _racingLine.LastItem)
                {
                    if (_racingLine.IsClosed)
                    {
                        _currentItem = (T)_racingLine.FirstItem.NextItem;
                        _lapCount++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    _currentItem = (T)_currentItem.NextItem;
                }
            }
            return true;
        }

        /// <summary>
        /// Reset the enumerator to it's initial state
        /// </summary>
        public void Reset()
        {
            // With current null, the next move starts from a limit item again.
            _currentItem = null;
            _lapCount = 0;
        }

        //Dispose
        public void Dispose()
        {
            // Only the position is cleared; the lap count stays until Reset.
            _currentItem = null;

            System.GC.SuppressFinalize(this);
        }
    }
}
