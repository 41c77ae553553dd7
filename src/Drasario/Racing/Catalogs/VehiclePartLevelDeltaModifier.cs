/*
 * Serialized record linking a dynamic characteristic to two type ids and to a malus and a bonus
 * value. Both ids default to int.MaxValue and the characteristic defaults to AeroDamping; nothing
 * here computes with these values.
 */
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartLevelDeltaModifier
    {
        [DtdSerializeField]
        private DynamicCharacteristic _characteristic = DynamicCharacteristic.AeroDamping;
        
        [DtdSerializeField]
        private int _baseTypeId = int.MaxValue;
        
        [DtdSerializeField]
        private int _deltaTypeId = int.MaxValue;
        
        [DtdSerializeField]
        private float _malus;
        
        [DtdSerializeField]
        private float _bonus;

        public DynamicCharacteristic Characteristic => _characteristic;
        public int BaseTypeId => _baseTypeId;
        public int DeltaTypeId => _deltaTypeId;
        public float Malus => _malus;
        public float Bonus => _bonus;
    }
}
