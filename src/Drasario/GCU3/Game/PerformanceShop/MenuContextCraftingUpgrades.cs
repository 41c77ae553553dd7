/*
 * Building-specialized menu context for crafting upgrades that adds no behavior to its base.
 */
using Drasario.Core.UI;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class MenuContextCraftingUpgrades : MenuContextBuildingSpecializedSelection
	{
		public MenuContextCraftingUpgrades(BaseUIHandler handler, IBuilding building, MenuContext ownerContext = null)
			: base(handler, building, ownerContext)
		{
		}
	}
}
