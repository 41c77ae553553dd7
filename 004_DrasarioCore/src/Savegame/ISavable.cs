namespace Drasario.Core.Savegame
{
    /// <summary>
    /// Marks the data that goes into a save (profiles and their parts).
    /// </summary>
    public interface ISavable
    {
    }
}
