/*
 * Input bundle pairing a racing line with the owner's and the target's registrations on it.
 */
using Drasario.RacingLine.DOTS;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentRacingLineDataComputeParameters
    {
        public Drasario.RacingLine.DOTS.RacingLine racingLine;
        public RacingLineRegistrationData ownerRegistration;
        public RacingLineRegistrationData targetRegistration;
    }
}
