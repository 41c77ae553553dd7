using System.Threading.Tasks;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Menu displayed once the player is logged in to their MyDorvolia account
    /// </summary>
    public sealed class MyDorvoliaLoggedInMenu : IMyDorvoliaMenu<MyDorvoliaLoggedInMenuContext>
    {
        /// <summary>
        /// Nothing to check on this menu, so continuing always succeeds.
        /// </summary>
        protected override async Task<bool> TryContinue()
        {
            return true;
        }
    }
}
