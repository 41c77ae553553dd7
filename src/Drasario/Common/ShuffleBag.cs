using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Used to simulate random.  A bag will invariably start out full.  As nexts are taken
    /// they are removed from the bag.  Once the bag is empty it is re-filled.
    /// </summary>
    /// <typeparam name="t_type">The type of item to return next.</typeparam>
    public class ShuffleBag<t_type>
    {
        /// <summary>
        /// Creates a bag using the provided values.
        /// </summary>
        /// <param name="shuffleValues">The item values, where index 0 is the first value in position 0.</param>
        public ShuffleBag(t_type[] shuffleValues)
        {
            // The array is copied, so later edits to the caller's array do not change what the bag
            // refills with.
            _shuffleValues = new t_type[shuffleValues.Length];
            Array.Copy(shuffleValues, _shuffleValues, shuffleValues.Length);
            FillShuffleBag();
            _cycles = 0;
        }

        /// <summary>
        /// Creates a bag using the provided values.
        /// </summary>
        /// <param name="shuffleValues">The item values, where index 0 is the first value in position 0.</param>
        public ShuffleBag(List<t_type> shuffleValues)
        {
            // ToArray takes a snapshot, so later changes to the caller's list are not seen by the
            // bag.
            _shuffleValues = shuffleValues.ToArray();
            FillShuffleBag();
            _cycles = 0;
        }

        /// <summary>
        /// The item values, where index 0 is the first value in position 0.
        /// </summary>
        public t_type[] ShuffleValues { get { return _shuffleValues; } }

        /// <summary>
        /// The number of time the shuffle bag has cycled through all values.
        /// </summary>
        public int Cycles { get { return _cycles; } }

        /// <summary>
        /// Adds or removes Action<int> to be called each time the bag is emptied and refilled.
        /// The int value is the new amount of cycles.
        /// </summary>
        public event Action<int> CycleFinishedEvent
        {
            add
            {
                // Removing before adding keeps a handler subscribed at most once, however often it
                // is added.
                _cycleFinishedEvent -= value;
                _cycleFinishedEvent += value;
            }
            remove
            {
                _cycleFinishedEvent -= value;
            }
        }

        /// <summary>
        /// Returns the next item in the shuffle bag.
        /// </summary>
        /// <returns>The next item.</returns>
        public t_type GetNext()
        {
            // The refill happens lazily on the call after the last item was taken, so Cycles
            // counts a cycle only once the next one begins. With no values at all, Range(0, 0)
            // returns 0 and taking index 0 of the empty list fails.
            if ( _shuffleBag.Count == 0 )
            {
                FillShuffleBag();
                _cycles++;
                _cycleFinishedEvent?.Invoke( _cycles );
            }
            // The int overload of Range excludes the maximum, so the index is always within the
            // bag.
            int randIndex = UnityEngine.Random.Range( 0, _shuffleBag.Count );
            return _shuffleBag.AcquireAt( randIndex );
        }

        /// <summary>
        /// Refills the shuffle bag with all values.
        /// </summary>
        private void FillShuffleBag()
        {
            _shuffleBag = new List<t_type>( _shuffleValues );
        }

        private readonly t_type[] _shuffleValues;
        private int _cycles;
        private Action<int> _cycleFinishedEvent;
        private List<t_type> _shuffleBag = new List<t_type>();
    }

}
