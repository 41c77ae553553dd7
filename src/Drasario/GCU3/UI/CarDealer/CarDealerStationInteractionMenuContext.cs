/*
 * Input context for the station interaction menu. Cancel hides the menu. The secondary move axis,
 * the zoom axis and pointer drags drive the station's close-up camera. Alternative menu opens a
 * part or, failing that, the interior view. The camera and part handlers reach the station by
 * casting Handler to CarDealerStationInteractionMenu and return when the cast fails.
 */
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using UnityEngine.EventSystems;
using Drasario.Core.Game;
using Drasario.Core.UI;

namespace Drasario.GCU3.UI.CarDealer
{
    public sealed class CarDealerStationInteractionMenuContext : MenuContext, IOutlinePreventerMenuContext, IVirtualMouseDisplayerMenuContext
    {
        #region Constructors
        /// <summary>
        /// Enables secondary move, alternative menu, zoom, back and pointer drag on top of the
        /// flags passed to the base constructor.
        /// </summary>
        public CarDealerStationInteractionMenuContext(BaseUIHandler handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.UseSubmit | ActionFlags.UseMenu | ActionFlags.UseBack | ActionFlags.UseAlternativeMenu2)
        {
            // MOVE
            IsUsingSecondaryMove = true;

            // ALTERNATIVE MENU
            IsUsingAlternativeMenu = true;

            // ZOOM
            IsUsingZoomAxis = true;

            // BACK
            IsUsingBack = true;

            // POINTER
            IsUsingPointerDrag = true;
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Reports true, where the free-roam car dealer context reports false.
        /// </summary>
        public bool IsMouseDisplayed => true;
        #endregion Properties

        #region Methods
        #region Event Methods
        protected override void _OnCancel(BaseEventData eventData)
        {
            TryHideMenu(eventData);
        }

        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);
            if (Handler is CarDealerStationInteractionMenu)
            {
                (Handler as CarDealerStationInteractionMenu).RequestCameraMove(eventData);
            }
        }

        protected override void _OnAlternativeMenu(BaseEventData eventData)
        {
            base._OnAlternativeMenu(eventData);
            CarDealerStationInteractionMenu carDealerStationInteractionMenu = Handler as CarDealerStationInteractionMenu;

            if (carDealerStationInteractionMenu == null)
            {
                return;
            }

            // OpenPart returning false means no part was opened, so the interior view is tried
            // next.
            if (carDealerStationInteractionMenu.PartOpenerUIComponent.OpenPart() == false)
            {
                carDealerStationInteractionMenu.VehicleInteriorViewAccessorUIComponent.TryEnableInteriorView();
            }
        }

        protected override void _OnZoom(AxisEventData eventData)
        {
            base._OnZoom(eventData);
            CarDealerStationInteractionMenu carDealerStationInteractionMenu = Handler as CarDealerStationInteractionMenu;

            if (carDealerStationInteractionMenu != null)
            {
                carDealerStationInteractionMenu.RequestCameraZoom(eventData);
            }
        }

        protected override void _OnDrag(PointerEventData eventData)
        {
            CarDealerStationInteractionMenu handler = Handler as CarDealerStationInteractionMenu;
            if (handler == null)
            {
                return;
            }

            // Left drag pans with the delta negated. Right drag zooms with the raw delta, so
            // dragging up by (0, 5) passes (0, 5). Each handled drag is marked used.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                handler.CurrentStation.CancelCameraPartFocus();
                handler.CurrentStation.CameraCloseUp.PointerMove(-eventData.delta);
                eventData.Use();
            }

            if (eventData.button == PointerEventData.InputButton.Right)
            {
                handler.CurrentStation.CancelCameraPartFocus();
                handler.CurrentStation.CameraCloseUp.PointerZoom(eventData.delta);
                eventData.Use();
            }
        }
        #endregion Event Methods
        #endregion Methods

        #region Methods
        #region Utility Methods
        /// <summary>
        /// Returns whether the menu was hidden. A null eventData counts as unused, and an event
        /// already consumed leaves the menu shown.
        /// </summary>
        private bool TryHideMenu(BaseEventData eventData)
        {
            IMenu menu = Handler as IMenu;
            // Not using (CarDealerMenu.IsShown)
            // because it must only hide this menu if it is this menu who is currently shown
            if (menu.Enabled && (eventData == null || !eventData.used))
            {
                menu.Hide();
                return true;
            }

            return false;
        }
        #endregion Utility Methods
        #endregion Methods
    }
}
