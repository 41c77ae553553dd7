using DataVisualization;
using Drasario.Common;
using Drasario.Core.Input;
using Drasario.Core.Logger;
using Drasario.Core.Utils;
using Drasario.GCU3.Game.Analytics;
using Drasario.GCU3.Game.Modifiers;
using Drasario.GCU3.Game.PlayerControls.Race;
using Drasario.GCU3.Saving;
using Drasario.GCU3.Serialization.Data;
using Drasario.GCU3.Store.Game.ShopInventoryModifier.ModifierEvents;
using Drasario.GCU3.Timer;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.HubDebugMenu;
using GTS;
using GTS.Data;
using Game.UI.GarageMenu.Components;
using RacingLineRuntime;
using UI.LocalizationSystem;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Game.PerformanceShop {
	/// <summary>
	/// Car dock variant where a repair in progress cannot be cancelled and fast tracking needs its
	/// own permission.
	/// </summary>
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

		/// <summary>
		/// Only a successful repair counts as a use of the building.
		/// </summary>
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
		/// The selection ends whichever way the repair finishes.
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
