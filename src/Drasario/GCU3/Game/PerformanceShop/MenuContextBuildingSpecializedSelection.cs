/*
 * Base menu context for building-specific screens. It keeps the building and, if the building also
 * implements ICameraCloseUpBuilding, the same object as a close-up camera source; otherwise that
 * reference is null. Destroy drops both references before the base teardown runs.
 */
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class MenuContextBuildingSpecializedSelection : MenuContext
	{
		protected IBuilding _building;

		private ICameraCloseUpBuilding _cameraCloseUpBuilding;

		public IBuilding Building => _building;

		public ICameraCloseUpBuilding CameraCloseUpBuilding => _cameraCloseUpBuilding;

		public MenuContextBuildingSpecializedSelection(BaseUIHandler handler, IBuilding building, MenuContext ownerContext = null)
			: base(handler, ownerContext)
		{
			_building = building;
			_cameraCloseUpBuilding = _building as ICameraCloseUpBuilding;
		}

		public override void Destroy()
		{
			_building = null;
			_cameraCloseUpBuilding = null;
			base.Destroy();
		}
	}
}
