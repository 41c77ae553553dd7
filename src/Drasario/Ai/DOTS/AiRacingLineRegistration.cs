using Drasario.RacingLine.DOTS;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// The registration locates the entity along the racing line.
    /// </summary>
    public struct AiRacingLineRegistration : IComponentData, IQueryTypeParameter
    {
        public RacingLineRegistrationData registration;
        /// <summary>
        /// Racing-line relative, not lane relative; convert before mixing with geometric data.
        /// </summary>
        public float lateralDeviation; // Offset from center of the racing line, opposed to geometric data which is offset from center of the lane
    }
}
