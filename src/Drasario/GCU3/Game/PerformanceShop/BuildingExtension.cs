using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
	using Catalogs;

	public class BuildingExtension : IBuilding
	{
		#region capacities
		public override bool CanBeMoved()
		{
			// An extension can only be moved before it is built, while idle or previewed.
			return base.CanBeMoved() && (ProfilePhase == BuildingPhase.Idle || ProfilePhase == BuildingPhase.Preview);
		}

		
		public override bool CanBeRotated()
		{
			return false;
		}
		
		public override bool CanBeDisassembled()
		{
			return false;
		}
		
		public override bool CanBeCanceled()
		{
			// Cancelling is allowed exactly when upgrading is.
			return CanBeUpgraded();
		}
		#endregion capacities
		#region construction

		public override bool CanConstructOnGridCoords(int x, int z, BuildingOrientation orientation)
		{
			return IBuilding.Shop.Grid.IsLocationOpenForExtension(x, z, orientation, this);
		}
		#endregion construction

		#region private

		#region IBuilding overrides

		/// <summary>
		/// Drops the building. Includes HUD management, SFX, DOTween logic
		/// Derived from the base version
		/// </summary>
		protected override void Drop()
		{
			base.Drop();
			transform.parent = IBuilding.Shop.Grid.Transform; //this forces it to find it's des ceneflex grid parent and allow correct parenting of terrain under container.
			// Grid corners are recomputed after reparenting, so they include this extension's
			// position.
			IBuilding.Shop.Grid._ComputeCurrentCorners();
		}

		/// <summary>
		/// Constructs the building. Includes HUD animation, SFX, etc
		/// Derived from the base version
		/// </summary>
		protected override void ConstructionSuccessful()
		{
			BuildingBlueprint currentBlueprint = ProfileBlueprint;
			// Buying the cells must precede the base success step, and the building is then
			// removed from the shop, since it now exists only as floor.
			IBuilding.Shop.Grid.PurchaseCells(BuildingSaveData.MainCellX, BuildingSaveData.MainCellZ, currentBlueprint.SizeX, currentBlueprint.SizeZ);
			IBuilding.Shop.FloorMergeMeshes.AddFloorExtension(this);

			base.ConstructionSuccessful();
			IBuilding.Shop._RemoveBuilding(this, true);
		}
		#endregion IBuilding overrides
		#endregion private
	}
}
