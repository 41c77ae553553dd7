/*
 * Adapts the shared onboarding save module to this namespace by passing the strategy straight to
 * its base.
 */
using Drasario.Game.OnBoarding;
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3OnBoardingSaveModule : IOnBoardingSaveModule
    {
        // Constructors.
        public GCU3OnBoardingSaveModule(in ISaveStrategy strategy) : base(in strategy)
        {
        }
    }
}
