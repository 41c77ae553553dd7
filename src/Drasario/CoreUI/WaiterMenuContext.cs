using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Menu context for the waiter: it accepts only the next and previous (tab) actions and ignores back and
    /// menu input.
    /// </summary>
    public class WaiterMenuContext : MenuContext
    {
        public WaiterMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) :
            base(handler, ownerContext, ActionFlags.UseTab, OptionFlags.None)
        {
            // Turning off back and menu input means players cannot dismiss the waiter themselves.
            IsUsingBack = false;
            IsUsingMenu = false;
        }
    }
}
