namespace Drasario.Common
{
    /// <summary>
    /// Tag used by the <see cref="DebugMenuPageAttribute"/> class.
    /// </summary>
    public sealed class DebugMenuTag : ILoggerTag { }
}
