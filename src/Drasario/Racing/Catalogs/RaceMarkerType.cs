namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Explicitly int-backed, with values fixed from 0 to 3.
    /// </summary>
    public enum RaceMarkerType : int
    {
        RaceStart = 0,
        RaceEnd = 1,
        Checkpoint = 2,
        Loop = 3
    }
}
