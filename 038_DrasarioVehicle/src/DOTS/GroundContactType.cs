namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Internal, with only one member so far.
    /// </summary>
    internal enum GroundContactType
    {
        Hub
    }
}
