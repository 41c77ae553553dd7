namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Enum giving the environment that the Game hit to contact the service.
    /// </summary>
    public enum GCU3ServerEnvironment
    {
        /// <summary>
        /// Only LOCAL has an explicit value; the rest count up from it.
        /// </summary>
        LOCAL = 0,
        DEV,
        DEMO,
        STAGING,
        LIVE
    }
}
