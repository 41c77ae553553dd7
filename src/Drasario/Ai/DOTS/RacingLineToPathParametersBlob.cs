
/*
 * Blob data that bundles racing-line path request parameters with path registration update
 * settings.
 */
namespace Drasario.Ai.DOTS
{
    public struct RacingLineToPathParametersBlob
    {
        internal RacingLinePathRequestParameters racingLinePathRequestParamaters;
        public PathRegistrationUpdateParameters pathRegistrationUpdateParameters;

        /// <summary>
        /// Exposes the request's nodeCountBehind.
        /// </summary>
        public int NodeBehindPath => racingLinePathRequestParamaters.nodeCountBehind;
    }
}
