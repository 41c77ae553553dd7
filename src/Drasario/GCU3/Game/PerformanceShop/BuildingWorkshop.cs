/*
 * Extends a car dock with workshop behaviour. Dock, undock and selection events drive the IsDocked
 * and IsWorking flags of the Animator found on the current graphics, and shop permissions decide
 * fast-tracking and whether a building pimping a vehicle opens in cosmetic close-up. Derived
 * classes override the async item hooks, which by default give an empty item list, return false,
 * or do nothing. ShowConfirmDialog turns the modal confirm menu's event into an awaitable result
 * through a TaskCompletionSource that OnItemPurchaseConfirmed completes and OnDestroy cancels.
 */
using System.Threading.Tasks;
using UnityEngine;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Purchase;
using Drasario.GCU3.UI;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.GameModes.Common;
using Drasario.CoreUI;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.Core.Localization;

namespace Drasario.GCU3.Game.PerformanceShop {
    /// <summary> Base class for buildings that handle vehicle before linking them to race. Mainly carDocks but there is mentors as well </summary>
    [Common.UseVisualElements]
    public class BuildingWorkshop : BuildingCarDock {
        public class BuildingWorkshopSelectionMode : BuildingCarDockSelectionMode {
            protected BuildingWorkshopSelectionMode(int internalValue) : base(internalValue) { }

            /// <summary>
            /// The mode's internal value is the hash code of this nested type, and new hides the
            /// base member of the same name.
            /// </summary>
            public static new readonly BuildingWorkshopSelectionMode WorkshopCloseUp = new BuildingWorkshopSelectionMode(typeof(BuildingWorkshopSelectionMode).GetHashCode());
        }

        [Header("UI")]
        [SerializeField] private LocalizedString _incompatibleVehicleMessage = new LocalizedString();
        [SerializeField] private Sprite _incompatibleVehicleSprite;

        private ModalConfirmMenu _modalConfirmMenu;
        private Animator _graphicAnimator;
        public Animator GraphicAnimator => _graphicAnimator;

        /// <summary>
        /// Pops the handler's menu context; a null handler or a null context is ignored.
        /// </summary>
        protected virtual void RemoveHandlerMenuContext(BaseUIHandler handler) {
            if (handler != null && handler.MenuContext != null) {
                handler.MenuContext.Pop();
            }
        }

        private System.Threading.Tasks.TaskCompletionSource<bool> _taskCompletionSource;


        public override void OnDestroy() {
            // Cancelling makes a pending ShowConfirmDialog end with a cancellation instead of
            // waiting forever.
            if (_taskCompletionSource != null) {
                _taskCompletionSource.TrySetCanceled();
                _taskCompletionSource = null;
            }
            _graphicAnimator = null;
            _modalConfirmMenu = null;
            ActorUndockedEvent -= OnActorUndock;
            base.OnDestroy();
        }

        protected override void Start() {
            base.Start();
            ActorDockedEvent += OnActorDocked;
            ActorUndockedEvent += OnActorUndock;
        }

        private void OnActorUndock() {
            // The animator stays null until GraphicsChanged has found one, so dock events that
            // arrive before then are ignored.
            if (_graphicAnimator == null) { return; }

            _graphicAnimator.SetBool("IsDocked", false);
        }

        private void OnActorDocked(Drasario.Game.Actor.IActor actor) {
            if (_graphicAnimator == null) { return; }

            _graphicAnimator.SetBool("IsDocked", true);
        }

        public override bool CanBeFastTracked() {
            // While a vehicle is being pimped, only the FastTrackVehicles permission decides;
            // other phases defer to the car dock rule.
            if (ProfilePhase == BuildingPhase.Pimping_Vehicle) {
                return IBuilding.Shop.HasPermissions(PermissionFlags.FastTrackVehicles);
            }
            return base.CanBeFastTracked();
        }

        public virtual bool CanDockedVehicleBeUpgraded() {
            return true;
        }

        public virtual async Task<ScrollableItemsData> CreateScrollableItemsData() {
            return await Task.FromResult(new ScrollableItemsData());
        }

        public virtual async Task<bool> OnItemButtonPreviewed(ItemButton itemButton) {
            return false;
        }

        public virtual async Task<bool> OnItemButtonPressed(ItemButton itemButton) {
            return false;
        }

        public virtual async Task ResetVehicleCustomization() {
            await Task.CompletedTask;
        }

        public override BuildingSelectionMode GetBestSelectionMode() {
            if (ProfilePhase.IsPimpingVehicle()) {
                // Cosmetic close-up needs the close-up permission and either an already selected
                // building or a shop where selecting buildings is not permitted at all. Otherwise
                // the car dock choice applies.
                if (IBuilding.Shop.HasPermissions(PermissionFlags.CloseUpPimpedCars) && (Selected || !IBuilding.Shop.HasPermissions(PermissionFlags.SelectBuildings))) {
                    return BuildingCarDockSelectionMode.CosmeticCloseUp;
                }
            }
            return base.GetBestSelectionMode();
        }

        protected override void SelectionModeActivated(ref SelectedSequenceData selectionData) {
            base.SelectionModeActivated(ref selectionData);

            // Only workshop selection modes keep the statistics policy set by the base class.
            if (!(selectionData.SelectionMode is BuildingWorkshopSelectionMode)) {
                selectionData.StatisticsPolicy = SelectionStatisticsPolicy.None;
            }

            // BuildingWorkshopSelectionMode derives from BuildingCarDockSelectionMode, so
            // WorkshopCloseUp takes this branch too.
            if (selectionData.SelectionMode is BuildingCarDockSelectionMode) {
                string vehicleErrorText = string.Empty;
                if (_incompatibleVehicleMessage != null) {
                    vehicleErrorText = _incompatibleVehicleMessage.Text;
                }

                if (!string.IsNullOrEmpty(vehicleErrorText) && _incompatibleVehicleSprite != null) {
                    selectionData.IncompatibleVehiclePolicy = IncompatibleVehiclePolicy.Show;
                    selectionData.IncompatibleVehicleText = vehicleErrorText;
                    selectionData.IncompatibleVehicleSprite = _incompatibleVehicleSprite;
                } else {
                    selectionData.IncompatibleVehiclePolicy = IncompatibleVehiclePolicy.None;
                }
            }
        }

        protected override void OnBuildingSelectionStarted() {
            base.OnBuildingSelectionStarted();
            if (_graphicAnimator == null) return;
            _graphicAnimator.SetBool("IsWorking", true);
        }

        protected override void OnBuildingSelectionEnded() {
            // The base handler runs with or without an animator; when an animator exists,
            // IsWorking is cleared first.
            if (_graphicAnimator == null) { base.OnBuildingSelectionEnded(); return; }
            _graphicAnimator.SetBool("IsWorking", false);
            base.OnBuildingSelectionEnded();
        }

        protected override void GraphicsChanged() {
            base.GraphicsChanged();
            _graphicAnimator = Graphics.GetComponent<Animator>();
            // The new animator starts with IsDocked matching whether an actor is docked right now.
            _graphicAnimator.SetBool("IsDocked", DockedActor != null);
        }

        protected async Task<bool> ShowConfirmDialog(ItemButton itemButton) {
            // Each call replaces the completion source, so only the latest dialog can be completed
            // by OnItemPurchaseConfirmed.
            _taskCompletionSource = new TaskCompletionSource<bool>();

            if (_modalConfirmMenu == null) {
                if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out ModalConfirmMenuModule confirmMenuModule)) {
                    _modalConfirmMenu = confirmMenuModule.PrefabInstance;
                }
            }
            _modalConfirmMenu.Initialize(itemButton.TopRightAnchorTransform, true, itemButton);
            _modalConfirmMenu.ConfirmationChoosed += OnItemPurchaseConfirmed;
            _modalConfirmMenu.Show();

            // The item is previewed while the dialog is open, and the method then waits for the
            // user's choice, which is true when confirmed.
            await OnItemButtonPreviewed(itemButton);
            return await _taskCompletionSource.Task;
        }

        private void OnItemPurchaseConfirmed(bool confirmed, object data) {
            // Unsubscribing first ties one answer to one dialog, since ShowConfirmDialog adds this
            // handler again on each call.
            _modalConfirmMenu.ConfirmationChoosed -= OnItemPurchaseConfirmed;
            _taskCompletionSource.SetResult(confirmed);
        }
    }
}
