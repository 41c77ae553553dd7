/*
 * Drives the menu for placing a piece of furniture, forwarding each player action to the
 * FurniturePlacementSequence that Initialize supplies. Cancel, validate and both rotations become
 * PlacementAction values on that sequence, and cancel also pops the sequencer.
 * PlaceBuildingInInventory takes the selected building out of the shop and back into the owned
 * list. It saves when that succeeds and then leaves placement the same way as a cancel. The help
 * bar offers the drop entry only while the sequence reports CanConstruct.
 */
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;

using System.Collections.Generic;

using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class FurniturePlacementMenu : IRefreshableEdgeBarsMenu<FurniturePlacementMenuContext>
    {
        /// <summary>
        /// Help bar entry for dropping the building. It is listed only while placement is possible.
        /// </summary>
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))] private UniqueId _dropBuildingItemDataUID = UniqueId.Invalid;
        
        private FurniturePlacementSequence _furniturePlacementSequence = null;

        #region Methods
        protected override void OnDestroy()
        {
            _furniturePlacementSequence = null;

            base.OnDestroy();
        }

        public void Initialize(FurniturePlacementSequence furniturePlacementSequence)
        {
            _furniturePlacementSequence = furniturePlacementSequence;
        }

        public void RefreshUI()
        {
            RequestHelpBarRefresh();
        }

        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            List<UniqueId> list = new List<UniqueId>();
            list.AddRange(base.GetHelpBarElementUniqueIds());

            // Initialize must have run before the help bar is rebuilt. This line dereferences the
            // sequence directly.
            if (_furniturePlacementSequence.CanConstruct)
            {
                list.Add(_dropBuildingItemDataUID);
            }

            return list;
        }

        public void CancelAction()
        {
            // The sequence gets the cancel action before it is popped, so it can handle the cancel
            // while still on the sequencer.
            _furniturePlacementSequence.OnPlacementAction(PlacementAction.Cancel);
            PerformanceShopGameMode.Current.Sequencer.PopSequence();
        }

        public void ValdiateAction()
        {
            _furniturePlacementSequence.OnPlacementAction(PlacementAction.Validate);
        }

        public void RotateClockWiseAction()
        {
            _furniturePlacementSequence.OnPlacementAction(PlacementAction.RotateClockWise);
        }

        public void RotateCounterClockWiseAction()
        {
            _furniturePlacementSequence.OnPlacementAction(PlacementAction.RotateCounterClockWise);
        }

        /// <summary>
        /// This is async void, so callers cannot await it, and an exception from the saves is not
        /// returned to them. If the building cannot be disassembled, the method goes straight to
        /// CancelAction without changing any saved state.
        /// </summary>
        public async void PlaceBuildingInInventory()
        {
            bool hasDisassembled = false;
            var building = _furniturePlacementSequence.Selected;

            if (building.CanBeDisassembled())
            {
                PerformanceShopGameMode.Current._RemoveBuilding(building, true);
                // The building is removed from the shop before the save data is updated.
                // hasDisassembled takes the result of the save-side add, so a false result skips
                // saving.
                hasDisassembled = BuildingHelper.AddOwnedBuildingToSave(building, false);
            }

            if (hasDisassembled)
            {
                // The shop's static and editable save modules and the player save module are
                // started together. The method then waits for all three before leaving placement.
                List<System.Threading.Tasks.Task<bool>> tasks = new List<System.Threading.Tasks.Task<bool>>
                {
                    ((IRuntimeSaveModule)TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>()).TrySave(),
                    ((IRuntimeSaveModule)TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>()).TrySave(),
                    ((IRuntimeSaveModule)TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>()).TrySave(),
                };
                await System.Threading.Tasks.Task.WhenAll(tasks);
            }

            // This runs on both paths. It sends the cancel action and pops the sequence, as a
            // cancel input would.
            CancelAction();
        }
        #endregion Methods
    }
}
