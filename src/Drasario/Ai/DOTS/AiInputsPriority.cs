/*
 * Flag component telling whether AI inputs take priority.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiInputsPriority : IComponentData, IQueryTypeParameter
    {
        public bool areAiInputsPrioritary;
    }
}
