/*
 * Input context for the claim menu. Of the flags passed to the base, the menu action stays on,
 * while submit and back are turned off.
 */
using Drasario.Core.UI;

using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class StoreContentItemClaimMenuContext : MenuContext
    {
        public StoreContentItemClaimMenuContext( StoreContentItemClaimMenu handler, MenuContext ownerContext = null )
            : base( handler, ownerContext, ActionFlags.UseMenu | ActionFlags.UseBack )
        {
            IsUsingSubmit = false;
            IsUsingBack = false;
        }
    }
}
