/*
 * Adds to IEdgeBarsMenu two events through which a menu asks the top bar and the help bar to
 * rebuild from its current content. Subclasses call RequestTopBarRefresh or RequestHelpBarRefresh
 * after their data changes. HelpBarPanel subscribes to the help bar event while this menu handles
 * the current context. OnDestroy clears both events.
 */
using System;
using Drasario.Common;
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public abstract class IRefreshableEdgeBarsMenu<t_menuContext> : IEdgeBarsMenu<t_menuContext>, ITopBarRefresh, IHelpBarRefresh where t_menuContext : MenuContext
    {
        // =============================== ITopBarRefresh ============================

        public event Action<IMenu> TopBarRefreshRequested
        {
            // Removing before adding keeps each handler registered at most once, so a repeated
            // subscription does not refresh twice per request.
            add
            {
                _topBarRefreshRequestedEvent -= value;
                _topBarRefreshRequestedEvent += value;
            }
            remove
            {
                _topBarRefreshRequestedEvent -= value;
            }
        }

        // =============================== IHelpBarRefresh ===========================

        public event Action<IMenu> HelpBarRefreshRequested
        {
            add
            {
                _helpBarRefreshRequestedEvent -= value;
                _helpBarRefreshRequestedEvent += value;
            }
            remove
            {
                _helpBarRefreshRequestedEvent -= value;
            }
        }

        // =============================== Methods ===================================

        protected void RequestTopBarRefresh()
        {
            // Passes this menu as the argument; HelpBarPanel ignores it and refreshes from the
            // last context.
            _topBarRefreshRequestedEvent?.Invoke(this);
        }

        protected void RequestHelpBarRefresh()
        {
            _helpBarRefreshRequestedEvent?.Invoke(this);
        }

        /// <summary>
        /// Both events are cleared before base cleanup, so no listener stays referenced after
        /// destruction.
        /// </summary>
        protected override void OnDestroy()
        {
            _topBarRefreshRequestedEvent = null;
            _helpBarRefreshRequestedEvent = null;
            base.OnDestroy();
        }

        // =============================== Fields ====================================

        private Action<IMenu> _topBarRefreshRequestedEvent;
        private Action<IMenu> _helpBarRefreshRequestedEvent;
    }
}
