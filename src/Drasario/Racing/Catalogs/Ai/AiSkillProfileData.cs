/*
 * Serialized entry that ties one AiSkill, by linked id, to the list of modifier ranges that apply
 * to it within a skill profile.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public class AiSkillProfileData
    {
        public List<AiSkillModifierProfileData> SkillModifiersData => _skillModifiersData;

        [DtdSerializeField, UniqueIdLinker(typeof(AiSkill))]
        private UniqueId _skillId = UniqueId.Invalid;
        [DtdSerializeField] private List<AiSkillModifierProfileData> _skillModifiersData = new List<AiSkillModifierProfileData>();
    }
}
