/*
 * Component holding an entity's current and initial skill levels.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SkillProfile : IComponentData, IQueryTypeParameter
    {
        public float currentSkillLevel;
        public float initialSkillLevel;
    }
}
