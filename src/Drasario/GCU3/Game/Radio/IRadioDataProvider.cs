namespace Drasario.GCU3.Game.Radio
{
    /// <summary>
    /// Interface allowing to get radio data.
    /// </summary>
    public interface IRadioDataProvider
    {
        /// <summary>
        /// Gives the radio data for the current game mode.
        /// </summary>
        GameModeRadioData RadioData { get; }
    }
}
