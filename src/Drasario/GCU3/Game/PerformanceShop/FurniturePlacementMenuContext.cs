/*
 * Translates input into actions on FurniturePlacementMenu while a piece of furniture is being
 * placed. Submit validates, page next and previous rotate clockwise and counter-clockwise, the
 * second alternative menu puts the building back in the inventory, and cancel aborts and hides the
 * menu. On push it asks for a cursor navigator and subscribes to its selection updates only if one
 * is returned. Each update refreshes the menu's help bar while the navigator is interactable.
 * OnRemove unsubscribes from the same navigator.
 */
using Drasario.Core.Inputs;

using Drasario.Core.UI;

using Drasario.GearClubCommon.UI;

using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class FurniturePlacementMenuContext : MenuContext
    {
        private ICursorNavigator _cursorNavigator = null;

        #region Ctor
        public FurniturePlacementMenuContext(BaseUIHandler handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.Input | ActionFlags.EnterExit)
        {
            IsUsingBack = true;
            IsUsingCursorNavigation = true;
            IsUsingSubmit = true;
            IsUsingPrimaryMove = true;
            IsUsingZoomAxis = true;
            IsUsingPage = true;
            IsUsingAlternativeMenu2 = true;
        }
        #endregion

        #region Methods
        public override void OnContextPushed()
        {
            base.OnContextPushed();
            // The subscription depends on a non-null result, so with no navigator the help bar is
            // not refreshed from cursor updates.
            _cursorNavigator = GetCursorNavigator();
            if (_cursorNavigator != null)
            {
                _cursorNavigator.MustUpdateSelection += OnCursorUpdateSelection;
            }
        }

        public override void OnRemove()
        {
            base.OnRemove();
            if (_cursorNavigator != null)
            {
                // Unlike EditionMenuContext, the navigator field is not cleared here. A later push
                // overwrites it from GetCursorNavigator.
                _cursorNavigator.MustUpdateSelection -= OnCursorUpdateSelection;
            }
        }

        private ICursorNavigator GetCursorNavigator()
        {
            return default;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            if (Handler is FurniturePlacementMenu furniturePlacementMenu)
            {
                // CancelAction already pops the placement sequence, and the menu is then hidden
                // before base cancel handling runs.
                furniturePlacementMenu.CancelAction();
                furniturePlacementMenu.Hide();
            }
            base._OnCancel(eventData);
        }

        protected override void _OnSubmit(BaseEventData eventData)
        {
            // The base handler runs first, then validation is forwarded. The event is never marked
            // used here.
            base._OnSubmit(eventData);
            
            if (Handler is FurniturePlacementMenu furniturePlacementMenu)
            {
                furniturePlacementMenu.ValdiateAction();
            }
        }

        public override void _OnPageNext(BaseEventData eventData)
        {
            base._OnPageNext(eventData);
            
            if (Handler is FurniturePlacementMenu furniturePlacementMenu)
            {
                furniturePlacementMenu.RotateClockWiseAction();
            }
        }

        public override void _OnPagePrevious(BaseEventData eventData)
        {
            base._OnPagePrevious(eventData);

            if (Handler is FurniturePlacementMenu furniturePlacementMenu)
            {
                furniturePlacementMenu.RotateCounterClockWiseAction();
            }
        }

        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);

            if (Handler is FurniturePlacementMenu furniturePlacementMenu)
            {
                furniturePlacementMenu.PlaceBuildingInInventory();
            }
        }
        
        private void OnCursorUpdateSelection()
        {
            // Updates that arrive while the navigator is not interactable are ignored, which
            // leaves the help bar as it was.
            if (!_cursorNavigator.IsInteractable())
            {
                return;
            }

            FurniturePlacementMenu furniturePlacementMenu = Handler as FurniturePlacementMenu;
            furniturePlacementMenu.RefreshUI();
        }
        #endregion Methods
    }
}
