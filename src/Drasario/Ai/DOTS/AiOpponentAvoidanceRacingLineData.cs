/*
 * Flag component for whether an opponent is ahead on the racing line.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Joins the write group of AiOpponentAvoidanceData, so write-group-filtered queries that write
    /// that component skip entities carrying this one.
    /// </summary>
    [WriteGroup(typeof(AiOpponentAvoidanceData))]
    public struct AiOpponentAvoidanceRacingLineData : IComponentData, IQueryTypeParameter
    {
        public bool isOpponentAheadOnRacingLine;
    }
}
