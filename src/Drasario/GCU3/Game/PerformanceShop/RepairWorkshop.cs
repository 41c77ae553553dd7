/*
 * Specializes the generic repair building. It chooses a selection mode from the building phase,
 * the shop's permissions and whether a car is docked. When its own repair close-up mode is
 * activated, it fills the selection data for a close-up on the docked car, and it clears those
 * fields when the mode is deactivated. It refuses to disassemble in one case of the
 * repair-workshop count, and it only lets a free repair start for a docked car while the building
 * is functioning.
 */
using Drasario.Core;
using Drasario.Game;

using Drasario.GCU3.UI;

using UnityEngine;

using Drasario.Game.Actor;

using Drasario.Racing.UI;


namespace Drasario.GCU3.Game.PerformanceShop
{    
    public class RepairWorkshop : BuildingRepair
    {
        [HideInInspector]
        [SerializeField] private string _repairUIBundlePath = "GUI/Prefabs/PerformanceShop/";
        public string RepairUIBundlePath { get => _repairUIBundlePath; set => _repairUIBundlePath = value; }

        private bool _adsRepairButtonPressed;

        public class RepairWorkshopSelectionMode : BuildingCarDock.BuildingCarDockSelectionMode
        {
            /// <summary>
            /// The internal value is the hash code of this nested type, computed once when the
            /// static field is initialized.
            /// </summary>
            public static readonly RepairWorkshopSelectionMode RepairCloseUp = new RepairWorkshopSelectionMode(typeof(RepairWorkshopSelectionMode).GetHashCode());
            protected RepairWorkshopSelectionMode(int internalValue) : base(internalValue) { }
        }

        protected override void Awake()
        {
            base.Awake();
        }

        public override BuildingSelectionMode GetBestSelectionMode()
        {
            // The checks run in priority order: the repair close-up wins over the cosmetic
            // close-up, which wins over the base choice.
            if (ProfilePhase == BuildingPhase.Functionning && IBuilding.Shop.HasPermissions(PermissionFlags.RepairVehicles) && DockedActor != null)
                return RepairWorkshopSelectionMode.RepairCloseUp;

            // The cosmetic close-up needs the building to be selected, unless the shop lacks the
            // building-selection permission, in which case it is offered anyway.
            if (ProfilePhase.IsPimpingVehicle() && IBuilding.Shop.HasPermissions(PermissionFlags.CloseUpPimpedCars))
                if (Selected || !IBuilding.Shop.HasPermissions(PermissionFlags.SelectBuildings))
                    return BuildingCarDock.BuildingCarDockSelectionMode.CosmeticCloseUp;

            return base.GetBestSelectionMode();
        }

        protected override void SelectionModeActivated(ref SelectedSequenceData selectionData)
        {
            // Because this is an 'is' check, any instance of this mode type takes this branch, and
            // every other mode falls through to the base handling.
            if (selectionData.SelectionMode is RepairWorkshopSelectionMode)
            {
                // This uses the docked actor without a null check, so it relies on a car being
                // docked when this mode is active.
                selectionData.SelectedTargetTransform = DockedActor.transform;
                selectionData.StatisticsUIActor = DockedActor;
                selectionData.StatisticsPolicy = SelectionStatisticsPolicy.Overlay;
                selectionData.UnmergeActor = true;
                selectionData.CameraPolicy = SelectionCameraPolicy.CloseUp;
                selectionData.ActivateCloseUp = true;
                selectionData.CloseUpWantedAt = CloseUpWantedAt;
                selectionData.NavigationPolicy = SelectionNavigationPolicy.Back_OutsideSelfCar;
                selectionData.BuildingPrintNeeded = false;
            }
            else
            {
                base.SelectionModeActivated(ref selectionData);
            }
        }

        protected override void SelectionModeDeactivated(ref SelectedSequenceData selectionData)
        {
            if (selectionData.SelectionMode is RepairWorkshopSelectionMode)
            {
                // Only the fields switched on at activation are reset; the target transform,
                // camera policy and navigation policy keep their values.
                selectionData.StatisticsUIActor = null;
                selectionData.StatisticsPolicy = SelectionStatisticsPolicy.None;
                selectionData.UnmergeActor = false;
                selectionData.ActivateCloseUp = false;
            }
            else
            {
                base.SelectionModeDeactivated(ref selectionData);
            }
        }

        protected override void Disassemble()
        {
            // Counts repair workshops, leaving out those still upgrading at rank 0. With two
            // finished workshops the count is 2 and disassembly goes ahead; with one finished
            // workshop and one rank-0 workshop upgrading, the count is 1 and nothing happens.
            if(IBuilding.Shop.CurrentBuildings.FindAll(x => x is RepairWorkshop && (x.ProfilePhase != BuildingPhase.Upgrading || x.BuildingSaveData.Rank != 0)).Count != 1)
            {
                base.Disassemble();
            }            
        }

        protected override void VehicleRepairComplete()
        {
            base.VehicleRepairComplete();
        }

        protected override void VehicleRepairCanceled()
        {
            base.VehicleRepairCanceled();
        }
        protected override void WorkerAdded()
        {
            base.WorkerAdded();
        }

        public void StartFreeRepair()
        {
            // With no docked car, or in any phase other than functioning, the call does nothing.
            if (DockedActor != null && ProfilePhase == BuildingPhase.Functionning)
                InitRepair(true);
        }

        void InitRepair(bool freeRepair)
        {
        }
    }
}
