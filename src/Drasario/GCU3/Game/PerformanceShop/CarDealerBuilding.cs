/*
 * Shows the car dealer menu when this building is selected and hides it when selection ends. The
 * menu is looked up only while the cached field is null, by asking the current game mode for its
 * performance shop menu container module. On each selection the menu is initialized with the
 * shop's country id and shown, and its context is handed this building. The building cannot be
 * disassembled, moved or rotated, and it has no close-up view.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.Camera;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class CarDealerBuilding : IBuilding
    {
        private CarDealerBuildingMenu _carDealerBuildingMenu;

        public override void OnDestroy()
        {
            // Unsubscribe only when the camera manager exists and has a main frame.
            if (CameraManager.HasInstance && CameraManager.Instance.GetMainFrame() != null)
            {
                CameraManager.Instance.GetMainFrame().CameraBlendingFinishedEvent -= OnCameraTravelFinished;
            }

            _carDealerBuildingMenu = null;

            base.OnDestroy();
        }

        protected override void SelectionModeActivated(ref SelectedSequenceData selectionData)
        {
            // ignore select camera tracking when the building selection is started
        }

        protected override void OnBuildingSelectionStarted()
        {
            if (_carDealerBuildingMenu == null)
            {
                // The menu found here is cached, so later selections reuse it without another
                // lookup.
                if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule menuContainerModule))
                {
                    PerformanceShopMenuContainer menuContainer = menuContainerModule.PrefabInstance;
                    _carDealerBuildingMenu = menuContainer.CarDealerBuildingMenu;
                }
            }

            // Called directly, so the menu opens at once instead of after a camera blend.
            OnCameraTravelFinished();
        }

        private void OnCameraTravelFinished()
        {
            // Removing the handler first means a later camera blend finishing won't re-run the
            // menu setup.
            CameraManager.Instance.GetMainFrame().CameraBlendingFinishedEvent -= OnCameraTravelFinished;

            _carDealerBuildingMenu.Initialize(Shop.ShopData.CountryId);
            _carDealerBuildingMenu.Show();

            // Only a CarDealerBuildingMenuContext gets this building; any other context is left
            // unchanged.
            if (_carDealerBuildingMenu.MenuContext is CarDealerBuildingMenuContext context)
            {
                context.SetupBuilding(this);
            }
        }

        protected override void OnBuildingSelectionEnded()
        {
            _carDealerBuildingMenu.Hide();

            base.OnBuildingSelectionEnded();
        }

        public override bool CanBeDisassembled()
        {
            return false;
        }

        public override bool CanBeMoved()
        {
            return false;
        }

        public override bool CanBeRotated()
        {
            return false;
        }

        public void SetCloseUpViewActive(bool enable)
        {
            // at this moment there not need to support close up view for this building
        }

        public void CancelPartFocusingView()
        {
            // at this moment there not need to support close up view for this building
        }
    }
}
