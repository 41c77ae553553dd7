namespace Drasario.GCU3.GameModes.Modules.ScrollableItemsData
{
    /// <summary>
    /// Element data of a scrollable list, used to fill toggle items with data to display.
    /// </summary>
    public abstract class IItemDataElement : IDataElement
    {
    }
}
