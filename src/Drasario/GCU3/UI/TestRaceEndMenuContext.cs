/*
 * Input context for the test race end menu; back and menu are turned off after the base sets them.
 */
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
    public class TestRaceEndMenuContext : MenuContext
    {
        public TestRaceEndMenuContext( TestRaceEndMenu handler, MenuContext ownerContext = null )
            : base( handler, ownerContext, ActionFlags.UseMenu | ActionFlags.UseBack )
        {
            IsUsingBack = false;
            IsUsingMenu = false;
        }
    }
}
