namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Internal. Cars are built in Hub mode; Free is the mode in which both axles'
    /// lateral friction is solved together.
    /// </summary>
    internal enum GroundContactType
    {
        Hub,
        Free
    }
}
