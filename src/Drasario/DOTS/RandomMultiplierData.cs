/*
 * Serialized settings for a random multiplier. Both bounds default to 1 and randomization is off
 * by default, so an unedited instance yields a multiplier of 1.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.DOTS
{   
    [System.Serializable]
    [UseVisualElements]
    public class RandomMultiplierData
    {
        [SerializeField]
        bool _isRandomized;
        public bool IsRandomized => _isRandomized;
        
        public float RandomizedMinMultiplier => _randomizedMinMultiplier;
        
        [SerializeField]
        float _randomizedMinMultiplier = 1.0f;
        
        public float RandomizedMaxMultiplier => _randomizedMaxMultiplier;
        
        [SerializeField]
        float _randomizedMaxMultiplier = 1.0f;
    }
}
