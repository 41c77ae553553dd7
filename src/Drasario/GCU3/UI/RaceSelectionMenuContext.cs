/*
 * Routes menu input and focus events to a race selection menu. The constructor opts into menu,
 * back, page, second alternative menu and pointer-click input. Cancel hides the menu, page inputs
 * step through its pages, and focus changes show or hide its race container. Most overrides run
 * the base handler before the menu-specific step; focus loss hides the container before calling
 * the base.
 */
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class RaceSelectionMenuContext : MultiplayerMenuContext
    {
        private RaceSelectionMenu _raceSelectionMenu;

        public RaceSelectionMenuContext(RaceSelectionMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
        {
            // Typed reference used by the focus and alternative-menu handlers.
            _raceSelectionMenu = handler;
            IsUsingMenu = true;
            IsUsingBack = true;
            IsUsingPage = true;
            IsUsingAlternativeMenu2 = true;
            IsUsingPointerClick = true;

            // The UI is enabled only while this context has focus; AllowDisableUIOnLostFocus
            // decides whether losing focus disables it.
            EnableUIOnlyWhenFocused = true;
        }

        /// <inheritdoc />
        protected override void _OnCancel(BaseEventData eventData)
        {
            RaceSelectionMenu handler = Handler as RaceSelectionMenu;
            if (handler.Enabled)
            {
                // A null event still hides the menu. An event already marked used elsewhere is
                // ignored.
                if (eventData == null || !eventData.used)
                {
                    base._OnCancel(eventData);
                    handler.Hide();
                }
            }
        }

        /// <inheritdoc />
        public override void _OnPageNext(BaseEventData eventData)
        {
            base._OnPageNext(eventData);
            (Handler as RaceSelectionMenu).TrySelectNextPage();
        }

        /// <inheritdoc />
        public override void _OnPagePrevious(BaseEventData eventData)
        {
            base._OnPagePrevious(eventData);
            (Handler as RaceSelectionMenu).TrySelectPreviousPage();
        }

        /// <inheritdoc />
        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            // Defers the decision to the shared GCU3 rule.
            return GCU3MenuHelper.AllowDisableUIOnLostFocus(focusInfos);
        }

        /// <inheritdoc />
        public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
        {
            base.OnMenuHasFocus(focusInfos);
            // Restores the container that OnMenuLostFocus may have deactivated.
            _raceSelectionMenu.RaceSelectionContainer.gameObject.SetActive(true);
        }

        /// <inheritdoc />
        public override void OnMenuLostFocus(MenuContextFocusInfos focusInfos = null)
        {
            System.Type focusedType = focusInfos?.FocusedContext?.GetType();
            // The container is hidden only when focus moves to the engineers assignment context;
            // any other focus change leaves it visible.
            if(focusedType != null && focusedType == typeof(EngineersAssignementMenuContext))
            {
                _raceSelectionMenu.RaceSelectionContainer.gameObject.SetActive(false);
            }
            base.OnMenuLostFocus(focusInfos);
        }

        /// <inheritdoc />
        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);

            _raceSelectionMenu?.OnAlternativeMenu2Clicked();
        }

        /// <inheritdoc />
        protected override void _OnPointerClick(PointerEventData eventData)
        {
            base._OnPointerClick(eventData);
        }
    }
}
