/*
 * Flag component turning skill modifiers on or off for an entity.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    public struct UseSkillModifiers : IComponentData, IQueryTypeParameter
    {
        public bool value;
    }
}
