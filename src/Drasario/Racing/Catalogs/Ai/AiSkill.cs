/*
 * Serialized AI skill data. Each skill has an id, a name, and a list of ids linked to
 * IAiSkillModifier. Separate containers hold modifiers and skills and find an entry by a linear
 * scan on id, returning the first match or null.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public class AiSkill : IUnique
    {
        public UniqueId UniqueId => _uniqueId;
        public List<UniqueId> SkillModifiersIds => _skillModifiersIds;
        
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        
        [DtdSerializeField]
        private string _name = "Skill";

        [DtdSerializeField]
        [UniqueIdLinker(typeof(IAiSkillModifier))]
        private List<UniqueId> _skillModifiersIds = new List<UniqueId>();

        public override string ToString()
        {
            return _name;
        }
    }
    
    public class AiSkillModifiersContainer
    {
        [DtdSerializeField]
        private List<IAiSkillModifier> _skillModifiers = new List<IAiSkillModifier>();

        public List<IAiSkillModifier> SkillModifiers => _skillModifiers;
        /// <summary>
        /// Returns 0 when the list is null, and its Count otherwise.
        /// </summary>
        public int SkillModifiersCount => _skillModifiers?.Count ?? 0;

        public IAiSkillModifier GetSkillModifier(UniqueId skillModifierId)
        {
            int count = _skillModifiers.Count;
            for (int i = 0; i < count; i++)
            {
                // Uses == on UniqueId. With duplicate ids, the earliest entry is returned.
                if (_skillModifiers[i].UniqueId == skillModifierId)
                {
                    return _skillModifiers[i];
                }
            }

            return null;
        }

        public IAiSkillModifier GetSkillModifierAt(int skillModifierIndex)
        {
            // Indexes the list directly, so an index outside 0 to Count-1 throws
            // ArgumentOutOfRangeException.
            return _skillModifiers[skillModifierIndex];
        }
    }

    public class AiSkillsContainer
    {
        [DtdSerializeField]
        private List<AiSkill> _skills = new List<AiSkill>();
        
        public List<AiSkill> Skills => _skills;

        public AiSkill GetSkill(UniqueId skillId)
        {
            int count = _skills.Count;
            for (int i = 0; i < count; i++)
            {
                if (_skills[i].UniqueId == skillId)
                {
                    return _skills[i];
                }
            }

            return null;
        }
    }
}
