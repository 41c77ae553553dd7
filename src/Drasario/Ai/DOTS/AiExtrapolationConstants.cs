namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// General purpose constants for the Ai Extrapolation system
    /// </summary>
    public static class AiExtrapolationConstants
    {
        /// <summary>
        /// Size of the pointer position buffer for each entity
        /// </summary>
        public const int EXTRAPOLATION_BUFFER_SIZE = 2;
    }
}
