/*
 * Event progress condition that never blocks the story: CanProgress returns true.
 */
namespace Drasario.GCU3.Catalogs
{
    public sealed class AlwaysProgressEventProgressCondition : IEventProgressCondition
    {
        public bool CanProgress()
        {
            return true;
        }
    }
}
