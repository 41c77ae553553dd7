/*
 * Serialized list of skill paces with lookup by unique id.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public class AiSkillsPaceContainer
    {
        public List<AiSkillPace> SkillPaces => _skillPaces;
        [DtdSerializeField] private List<AiSkillPace> _skillPaces = new List<AiSkillPace>();

        /// <summary>
        /// Linear search that returns the first pace whose id matches, or null when none does or
        /// the list is empty.
        /// </summary>
        public AiSkillPace GetSkillPace(UniqueId skillId)
        {
            for (int i = _skillPaces.Count, j = 0; j < i; j++)
            {
                if (_skillPaces[j].UniqueId == skillId)
                {
                    return _skillPaces[j];
                }
            }
            return null;
        }
    }
}
