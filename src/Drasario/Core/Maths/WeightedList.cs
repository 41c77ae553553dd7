/*
 * Picks an index at random, with probability proportional to its weight. Each SetWeights overload
 * replaces the stored table with running totals of the given weights. DrawIndex draws a value
 * between 0 and the grand total and returns the first index whose running total reaches it.
 * SetWeights must be called before DrawIndex or Count.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Drasario.Core.Maths
{
    public class WeightedList
    {
        float[] _probabilities;
        public int Count => _probabilities.Length;

        public void SetWeights(int[] weights)
        {
            // Example: weights {1, 3, 2} become totals {1, 4, 6}. Index 0 owns draws up to 1,
            // index 1 owns draws in (1,4], and index 2 owns draws in (4,6].
            _probabilities = new float[weights.Length];
            for (int i = 0; i < weights.Length; i++)
            {
                _probabilities[i] = weights[i];
        
                if (i > 0)
                {
                    _probabilities[i] += _probabilities[i - 1];
                }
            }
        }

        public void SetWeights(float[] weights)
        {
            _probabilities = new float[weights.Length];
            for (int i = 0; i < weights.Length; i++)
            {
                _probabilities[i] = weights[i];
        
                if (i > 0)
                {
                    _probabilities[i] += _probabilities[i - 1];
                }
            }
        }
        
        public void SetWeights(List<int> weights)
        {
            _probabilities = new float[weights.Count];
            for (int i = 0; i < weights.Count; i++)
            {
                _probabilities[i] = weights[i];
        
                if (i > 0)
                {
                    _probabilities[i] += _probabilities[i - 1];
                }
            }
        }
        
        public void SetWeights(List<float> weights)
        {
            _probabilities = new float[weights.Count];
            for (int i = 0; i < weights.Count; i++)
            {
                _probabilities[i] = weights[i];
        
                if (i > 0)
                {
                    _probabilities[i] += _probabilities[i - 1];
                }
            }
        }
        
        public int DrawIndex()
        {
            float min = 0;
            // The last running total is the sum of all weights. An empty table makes this index
            // -1, so at least one weight is required.
            float max = _probabilities[_probabilities.Length - 1];
            float drawValue = UnityEngine.Random.Range(min, max);
        
            for (int i = 0; i < _probabilities.Length; i++)
            {
                // A zero weight repeats the previous total, so its index is never returned unless
                // it is index 0 and the draw is exactly 0.
                if (drawValue <= _probabilities[i])
                {
                    return i;
                }
            }
        
            return _probabilities.Length-1;
        }
    }
}
