/*
 * Serialized AI skill profile: a unique id that starts as NeedsRegistration, a display name, a
 * linked skill pace id and per-skill modifier data.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public class AiSkillsProfile : IUnique
    {
        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        public UniqueId SkillPaceId => _skillPaceId;
        public List<AiSkillProfileData> SkillsProfileData => _skillsProfileData;

        [DtdSerializeField] private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField] private string _name = "Skill Profile";
        [DtdSerializeField, UniqueIdLinker(typeof(AiSkillPace))]
        private UniqueId _skillPaceId = UniqueId.Invalid;
        [DtdSerializeField] private List<AiSkillProfileData> _skillsProfileData = new List<AiSkillProfileData>();

        public override string ToString()
        {
            // Prints the name followed by the id in square brackets.
            return $"{_name}[{_uniqueId.ToString()}]";
        }
    }
}
