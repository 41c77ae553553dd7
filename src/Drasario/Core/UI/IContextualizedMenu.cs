/*
 * Pushes a menu-specific MenuContext onto MenuContextManager when the menu is shown, and removes
 * it when the menu is hidden or destroyed. The context is created once by reflection with this
 * menu and GetOwnerContext() as constructor arguments, then reused through Setup on later shows.
 * _contextPushed keeps pushes and removals paired, so repeated Show calls push only once.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.UI
{
    public abstract class IContextualizedMenu<t_menuContext> : IMenu, IContextualizedMenu where t_menuContext : MenuContext
    {
        private t_menuContext _menuContext;

        private bool _contextPushed;

        [SerializeField]
        private bool _useMenuContext = true;

        public override void Show()
        {
            if (_useMenuContext && !_contextPushed)
            {
                _contextPushed = true;

                if (_menuContext == null)
                {
                    // Activator.CreateInstance needs t_menuContext to have a public constructor
                    // accepting (menu, owner context); otherwise it throws at runtime.
                    _menuContext = (t_menuContext)System.Activator.CreateInstance(typeof(t_menuContext), this, GetOwnerContext());
                }
                else
                {
                    _menuContext.Setup(this, GetOwnerContext());
                }

                if (MenuContextManager.Instance != null)
                {
                    MenuContextManager.Instance.PushContext(_menuContext);
                }
                else
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "No MenuContextManager found");
                }
            }

            base.Show();
        }

        public override void Hide()
        {
            RemoveMenuContextFromManager();

            base.Hide();
        }

        protected virtual MenuContext GetOwnerContext()
        {
            return null;
        }

        public void RemoveMenuContextFromManager()
        {
            if (_menuContext != null)
            {
                // MenuContext is the inherited BaseUIHandler property, not _menuContext; while no
                // context is assigned to the handler, the local one is dropped without asking the
                // manager to remove it.
                if (MenuContext == null)
                {
                    _menuContext = null;
                    _contextPushed = false;
                    return;
                }

                if (MenuContextManager.HasInstance && _contextPushed)
                {
                    _contextPushed = false;
                    MenuContextManager.Instance.RemoveContext(_menuContext, false);
                }
            }
        }

        protected override void OnDestroy()
        {
            RemoveMenuContextFromManager();

            _menuContext = null;

            base.OnDestroy();
        }
    }
}
