/*
 * Deletable type whose Delete does nothing.
 */
using Drasario.Common;

namespace Drasario.GCU3.PlayGo
{
    public sealed class PlayGoInfo: IDeletable
    {
        public void Delete()
        {
            
        }
    }
}
