namespace Drasario.Racing.Ai.DOTS
{
    public struct PathCreationParameters
    {
        /// <summary>
        /// Index of the DrivingSettings to use.
        /// </summary>
        public int DrivingSettingsId;
    }
}
