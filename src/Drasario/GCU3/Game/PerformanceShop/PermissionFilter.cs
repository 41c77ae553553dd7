/*
 * Base for shop filters and startup states, each defining its own Delete.
 */
namespace Drasario.GCU3.Game.PerformanceShop
{
    public abstract class PermissionFilter : Drasario.Common.IDeletable
    {
        public abstract void Delete();
    }
}
