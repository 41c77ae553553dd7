/*
 * Maps level indices of one dynamic characteristic to influence values held in a list, where index
 * 0 is the first level.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Serialization;
using JetBrains.Annotations;

namespace Drasario.Racing.Catalogs
{
    public class VehicleLeveledInfluences
    {
        [DtdSerializeField]
        private DynamicCharacteristic _characteristic = DynamicCharacteristic.AeroDamping;
        
        [DtdSerializeField]
        private List<float> _influences = new List<float>();

        [PublicAPI]
        public DynamicCharacteristic Characteristic => _characteristic;
        
        public List<float> Influences => _influences;

        [PublicAPI]
        public float GetInfluence(int level)
        {
            // Levels past the end clamp to the last value: with [0.1, 0.2, 0.5], level 7 yields
            // 0.5, while an empty list yields 0.
            if (level < _influences.Count)
            {
                return _influences[level];
            }

            if (_influences.Count > 0)
            {
                return _influences.GetLast();
            }
            
            return 0f;
        }
        
        public float GetMaxLevelInfluence()
        {
            return _influences.GetLast();
        }
        
        [PublicAPI]
        public int GetLevelCount()
        {
            return _influences.Count;
        }
    }
}
