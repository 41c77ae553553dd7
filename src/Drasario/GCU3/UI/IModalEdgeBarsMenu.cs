/*
 * Base for modal menus that show the top bar data of the menu under them rather than their own. On
 * Show, the handler of the last menu context is stored as a reference, and the top bar members
 * forward to it, falling back to empty keys and false flags when there is none. Hide and OnDestroy
 * drop the reference. The help bar ids come from this menu's own serialized list.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public abstract class IModalEdgeBarsMenu<t_menuContext> : IContextualizedMenu<t_menuContext>, IToggleableUI, ITopBarContent, IHelpBarContent where t_menuContext : MenuContext
    {
        // =============================== IToggleableUI =============================

        public bool IsShown => Enabled;

        // =============================== ITopBarContent ============================

        public virtual string TitleLocalizedTextKey => GetReferenceTopBarContent()?.TitleLocalizedTextKey ?? string.Empty;
        public virtual string SecondaryTitleLocalizedTextKey => GetReferenceTopBarContent()?.SecondaryTitleLocalizedTextKey ?? string.Empty;
        public virtual string InfoLocalizedTextKey => GetReferenceTopBarContent()?.InfoLocalizedTextKey ?? string.Empty;
        public virtual bool IsShowWalletMainCurrency => GetReferenceTopBarContent()?.IsShowWalletMainCurrency ?? false;
        public virtual bool IsShowWalletResources => GetReferenceTopBarContent()?.IsShowWalletResources ?? false;
        public virtual bool ShowDecorativeTitle => GetReferenceTopBarContent()?.ShowDecorativeTitle ?? false;

        // =============================== Methods ===================================

        public override void Show()
        {
            // The last context is read before base.Show. When this menu is already that context's
            // handler, the earlier reference is kept, so the menu never references itself. A
            // handler that is not an ITopBarContent gives null.
            MenuContext lastContext = MenuContextManager.Instance.GetLastContext(null);

            if (lastContext != null)
            {
                if (this != lastContext.Handler)
                {
                    _referenceTopBarContent = lastContext.Handler as ITopBarContent;
                }
            }
            else
            {
                // With no context at all, the reference is cleared and every top bar member falls
                // back to its default.
                _referenceTopBarContent = null;
            }

            base.Show();
        }

        public override void Hide()
        {
            _referenceTopBarContent = null;

            base.Hide();
        }

        protected override void OnDestroy()
        {
            _referenceTopBarContent = null;
            base.OnDestroy();
        }

        // =============================== Privates ==================================

        private ITopBarContent GetReferenceTopBarContent()
        {
            return _referenceTopBarContent;
        }

        // =============================== IHelpBarContent ===========================

        public virtual IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds() => _defaultHelpBarElements;

        // =============================== Fields ====================================

        private ITopBarContent _referenceTopBarContent;

        [SerializeField]
        [UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _defaultHelpBarElements = new List<UniqueId>();
    }
}
