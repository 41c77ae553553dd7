/*
 * Serialized link from an AI skill profile to one skill modifier. It holds the modifier's id and a
 * value range across which a skill level is interpolated.
 */
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public class AiSkillModifierProfileData
    {
        public UniqueId SkillModifierId => _skillModifierId;
        public Vector2 SkillModifierRange => _skillModifierRange;

        [DtdSerializeField, UniqueIdLinker(typeof(IAiSkillModifier))]
        private UniqueId _skillModifierId = UniqueId.Invalid;
        [DtdSerializeField] private Vector2 _skillModifierRange = Vector2.one;

        public AiSkillModifierProfileData() { }
        public AiSkillModifierProfileData(UniqueId skillModifierId)
        {
            this._skillModifierId = skillModifierId;
        }
        
        /// <summary>
        /// Mathf.Lerp clamps level to 0..1. With range (0.8, 1.2), level 0.5 gives 1.0, and the
        /// default range (1,1) always gives 1.
        /// </summary>
        public float ComputeSkillModifierValue(float level)
        {
            return Mathf.Lerp(_skillModifierRange.x, _skillModifierRange.y, level);
        }

        public override string ToString()
        {
            return _skillModifierId.ToString();
        }
    }
}
