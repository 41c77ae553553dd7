/*
 * Groups a part type's level count, its per-characteristic leveled influences and its level delta
 * modifiers.
 */
using System.Collections.Generic;
using Drasario.Serialization;
using JetBrains.Annotations;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeInfluences
    {
        [DtdSerializeField]
        private int _levelCount = 1;
        
        [DtdSerializeField]
        private List<VehicleLeveledInfluences> _influences = new List<VehicleLeveledInfluences>();

        [DtdSerializeField]
        private List<VehiclePartLevelDeltaModifier> _partLevelDeltaModifier = new List<VehiclePartLevelDeltaModifier>();

        /// <summary>
        /// This is the only settable member; nothing here checks it against the lengths of the
        /// influence lists.
        /// </summary>
        public int LevelCount { get => _levelCount; set => _levelCount = value; }
        public List<VehicleLeveledInfluences> Influences => _influences;
        public List<VehiclePartLevelDeltaModifier> PartLevelDeltaModifier => _partLevelDeltaModifier;
    }
}
