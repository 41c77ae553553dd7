/*
 * Repair dock built on BuildingCarDock. During the Repair_Vehicle phase, fast tracking depends on
 * the FastTrackRepair permission and cancelling is refused, while other phases defer to the base
 * rules.
 */
using Drasario.Common;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Game.PerformanceShop {
	public class BuildingRepair : BuildingCarDock {
		#region IBuilding API

		[HideInInspector]
		public override bool VehicleLocked {
			get { return base.VehicleLocked; }
		}

		public override bool CanBeFastTracked() {
			if (ProfilePhase == BuildingPhase.Repair_Vehicle) {
				return Shop.HasPermissions(PermissionFlags.FastTrackRepair);
			} else {
				return base.CanBeFastTracked();
			}
		}

		public override bool CanBeCanceled() {
			if (ProfilePhase == BuildingPhase.Repair_Vehicle) {
				return false;
			} else {
				return base.CanBeCanceled();
			}
		}

		protected override BuildingPhase ComputeMostRationalPhase() {
			BuildingPhase phaseVehicle = base.ComputeMostRationalPhase();

			return phaseVehicle;
		}

		protected virtual void VehicleRepairComplete() {
			ProfileUsageCount++;
		}
		protected virtual void VehicleRepairCanceled() {
		}
		protected virtual void WorkerAdded() {
		}
		#endregion

		#region internal callbacks
		/// <summary>
		/// A successful repair counts as one use of the building and a failed one goes to the
		/// cancel hook; the selection ends in both cases.
		/// </summary>
		private void OnRepairComplete(bool success) {
			if (success) {
				VehicleRepairComplete();
			} else {
				VehicleRepairCanceled();
			}

			EndSelection();
		}

		private void OnWorkerAdded() {
			WorkerAdded();
		}
		#endregion
		public virtual void RepairAsked() {
		}
	}
}
