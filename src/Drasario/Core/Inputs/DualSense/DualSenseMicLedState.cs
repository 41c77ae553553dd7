namespace Drasario.Core.Inputs.DualSense
{
    /// <summary>
    /// Flags for mic led
    /// </summary>
    public enum DualSenseMicLedState
    {
        /// <summary>
        /// The mic led is turned off
        /// </summary>
        Off,

        /// <summary>
        /// The mic led is turned on
        /// </summary>
        On,

        /// <summary>
        /// The mic led is pulsating
        /// </summary>
        Pulsating
    };
}
