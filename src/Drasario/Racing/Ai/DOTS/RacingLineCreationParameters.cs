namespace Drasario.Racing.Ai.DOTS
{
    public struct RacingLineCreationParameters
    {
        /// <summary>
        /// Index of the (RacingLine)TrajectoryToPath (PathCreationParameters) settings to use.
        /// </summary>
        public int RacingLineToPathParametersId;
    }
}
