/*
 * Component wrapping a racing line value so it can sit on an entity.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiRacingLineContainer : IComponentData, IQueryTypeParameter
    {
        public Drasario.RacingLine.DOTS.RacingLine racingLine;
    }
}
