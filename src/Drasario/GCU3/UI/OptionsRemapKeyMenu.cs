/*
 * Menu context and toggleable menu for key remapping; the context reacts to submit and back.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.UI
{
    public sealed class OptionsRemapKeyMenuContext : MenuContext
    {
        public OptionsRemapKeyMenuContext(OptionsPauseMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseSubmit | ActionFlags.UseBack,
            OptionFlags.None)
        {
            IsUsingBack = true;
        }
    }

    public sealed class OptionsRemapKeyMenu : IContextualizedMenu<OptionsRemapKeyMenuContext>, IToggleableUI
    {
        /// <summary>
        /// Reports the menu as shown exactly when it is enabled.
        /// </summary>
        public bool IsShown => Enabled;
    }
}
