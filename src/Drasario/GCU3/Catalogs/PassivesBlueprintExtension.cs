/*
 * Building blueprint extension that maps levels to passives through a list of PassiveData pairs,
 * each holding a level and a linked PassiveDescription id. TryGetPassiveIdOfGivenLevel looks for
 * an exact level match and does not fall back to a nearer level.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class PassivesBlueprintExtension
    {
        [DtdSerializeField]
        private List<PassiveData> _passiveDataList = new List<PassiveData>();

        public IReadOnlyList<PassiveData> PassiveDataList => _passiveDataList;
        
        public bool TryGetPassiveIdOfGivenLevel(int level, out UniqueId passiveId)
        {
            foreach (PassiveData passiveData in _passiveDataList)
            {
                // The match must be exact, so entries at levels 1 and 3 give false for level 2;
                // with duplicate levels the earlier entry wins.
                if (passiveData.Level == level)
                {
                    passiveId = passiveData.PassiveId;
                    return true;
                }
            }

            // On a miss the out id is UniqueId.Invalid rather than left unset.
            passiveId = UniqueId.Invalid;
            return false;
        }
        
        public class PassiveData
        {
            [Tooltip("Current level of the passive (how many engineers need to be assigned on this workshop to unlock this passive).")]
            [DtdSerializeField]
            private int _level = 1;
            [DtdSerializeField]
            [UniqueIdLinker(typeof(PassiveDescription))]
            private UniqueId _passiveId = UniqueId.Invalid;
            
            public int Level => _level;
            public UniqueId PassiveId => _passiveId;
        }
    }
}
