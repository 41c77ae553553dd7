/*
 * Lets an item report whether it overrides which item is selected first.
 */
namespace Drasario.GCU3.GameModes.Modules.ScrollableItemsData
{
	public interface IFirstSelectableOverrideItemData
	{
		bool IsFirstSelectedOverride { get; }
	}
}
