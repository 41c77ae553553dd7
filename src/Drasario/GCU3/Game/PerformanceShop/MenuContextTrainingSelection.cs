/*
 * Building-specialized menu context for training selection that adds no behavior to its base.
 */
using Drasario.Core.UI;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class MenuContextTrainingSelection : MenuContextBuildingSpecializedSelection
	{
		public MenuContextTrainingSelection(BaseUIHandler handler, IBuilding building, MenuContext ownerContext = null)
			: base(handler, building, ownerContext)
		{
		}
	}
}
