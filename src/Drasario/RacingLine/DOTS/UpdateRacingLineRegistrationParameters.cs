/*
 * Internal settings for updating a registration: a backward and a forward link-index offset limit,
 * unsigned so neither can be negative, alongside the ordinary RacingLineRegistrationParameters.
 */
namespace Drasario.RacingLine.DOTS
{
    internal readonly struct UpdateRacingLineRegistrationParameters
    {
        public readonly uint MaxBackwardLinkIndexOffset;
        public readonly uint MaxForwardLinkIndexOffset;

        public readonly RacingLineRegistrationParameters RegistrationParameters;
        
        public UpdateRacingLineRegistrationParameters(uint maxBackwardLinkIndexOffset, uint maxForwardLinkIndexOffset, RacingLineRegistrationParameters registrationParameters)
        {
            MaxBackwardLinkIndexOffset = maxBackwardLinkIndexOffset;
            MaxForwardLinkIndexOffset = maxForwardLinkIndexOffset;
            RegistrationParameters = registrationParameters;
        }
    }
}
