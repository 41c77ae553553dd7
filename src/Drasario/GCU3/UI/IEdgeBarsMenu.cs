/*
 * Base for menus that feed both edge bars from inspector data. The top bar reads the title,
 * secondary title and info keys plus the wallet and title style flags, and the help bar reads a
 * list of element ids. The top bar and help bar members are virtual, so a subclass can compute
 * them at runtime. IsShown mirrors Enabled, and HelpBarPanel reads the ids through IHelpBarContent
 * when this menu is a context's handler.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public abstract class IEdgeBarsMenu<t_menuContext> : IContextualizedMenu<t_menuContext>, IToggleableUI, ITopBarContent, IHelpBarContent where t_menuContext : MenuContext
    {
        // =============================== IToggleableUI =============================

        public bool IsShown => Enabled;

        // =============================== ITopBarContent ============================

        public virtual string TitleLocalizedTextKey => _titleLocalizedString.Identifier;
        public virtual string SecondaryTitleLocalizedTextKey => _secondaryTitleLocalizedString.Identifier;
        public virtual string InfoLocalizedTextKey => _infoLocalizedString.Identifier;
        public virtual bool IsShowWalletMainCurrency => _isShowWalletMainCurrency;
        public virtual bool IsShowWalletResources => _isShowWalletResources;
        public virtual bool ShowDecorativeTitle => _showDecorativeTitle;
        public virtual bool ShowOutlineTitle => _showOutlineTitle;

        // =============================== IHelpBarContent ===========================

        public virtual IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds() => _defaultHelpBarElements;

        // =============================== Fields ====================================

        [SerializeField]
        private LocalizedString _titleLocalizedString = new LocalizedString();
        [SerializeField]
        private LocalizedString _secondaryTitleLocalizedString = new LocalizedString();
        [SerializeField]
        private LocalizedString _infoLocalizedString = new LocalizedString();
        [SerializeField]
        private bool _isShowWalletMainCurrency = false;
        [SerializeField]
        private bool _isShowWalletResources = false;
        [SerializeField]
        private bool _showDecorativeTitle = true;
        [SerializeField]
        private bool _showOutlineTitle = false;
        /// <summary>
        /// These ids are resolved in HelpBarSettings at each refresh, and ids without a match are
        /// dropped there. The order here is the order within each side of the bar.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _defaultHelpBarElements = new List<UniqueId>();
    }
}
