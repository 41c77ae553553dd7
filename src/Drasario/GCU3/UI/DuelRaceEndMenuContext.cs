/*
 * Sets up the duel end menu's context: submit and back flags go to the base, back and menu use are
 * then disabled, and the mouse is always shown.
 */
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
   public class DuelRaceEndMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
   {
      public DuelRaceEndMenuContext(DuelRaceEndMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseSubmit | ActionFlags.UseBack)
      {
         IsUsingBack = false;
         IsUsingMenu = false;
      }

      public bool IsMouseDisplayed => true;
   }
}
