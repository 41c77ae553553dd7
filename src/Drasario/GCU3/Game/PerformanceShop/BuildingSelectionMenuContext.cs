/*
 * Input context for the building menu: it enables back, paging and pointer clicks, hides the
 * free-roam cursor while pushed and shows it again on removal, and forwards cancel and page input
 * to BuildingSelectionMenu.
 */
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.GCU3.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class BuildingSelectionMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        /// <summary>
        /// Cursor captured at push, so OnRemove restores the same one.
        /// </summary>
        ICursor _currentCursor = null;

        public BuildingSelectionMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.IsInteractable | ActionFlags.CanEnableDisableUIOnLostEnteredFocus, OptionFlags.None)
        {
            IsUsingBack = true;
            IsUsingPage = true;
            EnableUIOnlyWhenFocused = true;
            IsUsingPointerClick = true;
        }

        public bool IsMouseDisplayed => true;

        public override void OnContextPushed()
        {
            base.OnContextPushed();

            // Null-conditional lookups leave the cursor untouched when there's no current game
            // mode, camera or cursor.
            _currentCursor = PerformanceShopGameMode.Current?.CameraFreeRoam?.Cursor;
            _currentCursor?.SetVisible(false, this);
        }

        public override void OnRemove()
        {
            _currentCursor?.SetVisible(true, this);
            _currentCursor = null;

            base.OnRemove();
        }

        /// <summary>
        /// Cancel hides the menu and plays the close sound, but only when the handler is a
        /// BuildingSelectionMenu.
        /// </summary>
        protected override void _OnCancel(BaseEventData eventData)
        {
            if (Handler is BuildingSelectionMenu)
            {
                ((IMenu)(Handler as BuildingSelectionMenu)).Hide();
                BaseSceneSingleton<UISoundManagerFMOD, SingletonNotAutoCreatable>.Instance.PlayUIAction(UISoundAction.ClosePopup);
            }
        }

        public override void _OnPageNext(BaseEventData eventData)
        {
            base._OnPageNext(eventData);

            if (Handler is BuildingSelectionMenu)
            {
                (Handler as BuildingSelectionMenu).RequestNextPage();
            }
        }

        public override void _OnPagePrevious(BaseEventData eventData)
        {
            base._OnPagePrevious(eventData);

            if (Handler is BuildingSelectionMenu)
            {
                (Handler as BuildingSelectionMenu).RequestPreviousPage();
            }
        }

        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            // Whether the UI may be disabled on lost focus is left to the shared GCU3MenuHelper
            // rule.
            return GCU3MenuHelper.AllowDisableUIOnLostFocus(in focusInfos);
        }

        protected override void _OnPointerClick(PointerEventData eventData)
        {
            base._OnPointerClick(eventData);
        }
    }
}
