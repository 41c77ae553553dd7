/*
 * Popup that, while shown, pushes a menu context of a generic type onto the MenuContextManager and
 * removes it again when the popup is accepted, cancelled, closed or destroyed. Awake takes the
 * IMenu component on the same object, and OnEnable raises that menu's canvas sorting order by the
 * number of popups PopupManager is running. Show creates the context on first use through
 * reflection, or reuses it with Setup, pushes it, and then waits in the base popup loop.
 */
using Drasario.Common;
using Drasario.Core.UI;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI.Popup
{
    [RequireComponent(typeof(IMenu))]
    public class ContextualizedPopup<t_popupContext> : IPopup where t_popupContext : IPopupMenuContext
    {
        [SerializeField]
        private ContextualizedPopupParameters _parameters;
        private IMenu _menu;

        private t_popupContext _menuContext = default;

        public IMenu Menu => _menu;

        public void Awake()
        {
            _menu = GetComponent<IMenu>();
            // Casting to UnityEngine.Object makes the null check use Unity's destroyed-object
            // comparison, which a plain interface comparison would not apply.
            if ((_menu as UnityEngine.Object) == null)
            {
                IDrasarioLogger.LogError<CoreUITags>("No IMenu component in Contextualized popup.");
            }
        }

        protected virtual void OnDestroy()
        {
            RemoveMenuContextFromManager();

            _menu = null;
            _menuContext = default;
        }

        public void OnEnable()
        {
            // Example: a starting layer of 19 with two popups already running gives a sorting
            // order of 21.
            _menu.Canvas.sortingOrder = _parameters.PopupStartingLayer + PopupManager.Instance.PopupCount;
        }

        public override Task<PopupResult> Show(CancellationToken cancellationToken)
        {
            if (_menuContext == null)
            {
                // Reflection needs t_popupContext to have a public constructor taking the menu,
                // the owner context and the game-driven flag in that order; otherwise
                // CreateInstance throws.
                _menuContext = (t_popupContext)Activator.CreateInstance(typeof(t_popupContext), _menu, GetOwnerContext(), _parameters.isGameDriven);
            }
            else
            {
                _menuContext.Setup(_menu);
            }
            if (MenuContextManager.Instance != null)
            {
                // Going through object lets the generic context be cast to MenuContext; the cast
                // throws if t_popupContext is not a MenuContext.
                MenuContextManager.Instance.PushContext((MenuContext)(object)_menuContext);
            }
            else
            {
                Logger.LogError(GetType().Name, $"No MenuContextManager found");
            }

            return base.Show(cancellationToken);
        }

        public override void OnAccept()
        {
            RemoveMenuContextFromManager();

            base.OnAccept();
        }

        public override void OnCancel()
        {
            RemoveMenuContextFromManager();

            base.OnCancel();
        }

        public override void OnClose()
        {
            RemoveMenuContextFromManager();
            base.OnClose();
        }

        public void RemoveMenuContextFromManager()
        {
            if (_menuContext != null && MenuContextManager.HasInstance)
            {
                // The field is cleared before RemoveContext, so any later call from another result
                // handler or from OnDestroy finds it empty and does nothing.
                MenuContext bufferedContext = (MenuContext)(object)_menuContext;
                _menuContext = default;
                MenuContextManager.Instance.RemoveContext(bufferedContext);
            }
        }

        /// <summary>
        /// Subclasses override this to give the pushed context an owner; the base passes null.
        /// </summary>
        protected virtual MenuContext GetOwnerContext()
        {
            return null;
        }
    }
}
