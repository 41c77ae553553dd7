namespace Drasario.Core.Savegame
{
    /// <summary>
    /// Marks a profile whose data is saved with the player's savegame (wallet, inventory, vehicle,
    /// performance shop and dynamics profiles).
    /// </summary>
    public interface ISavable
    {
    }
}
