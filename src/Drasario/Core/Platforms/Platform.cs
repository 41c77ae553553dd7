namespace Drasario.Core.Platforms
{
    /// <summary>
    /// Unknown stays last with no count or default member, so switches must list every platform
    /// explicitly.
    /// </summary>
    public enum Platform
    {
        PC,
        IOS,
        Android,
        PS4,
        PS5,
        XboxOne,
        XboxSeries,
        Switch,
        Switch2,
        AppleTV,

        // No count or default as we don't want the switch to define a default,
        // therefore breaking the Exhaustive CI check if a new platform is added
        Unknown
    }
}
