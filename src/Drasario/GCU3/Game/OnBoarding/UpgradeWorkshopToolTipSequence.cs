/*
 * Tooltip data step for the upgrade workshop button; it only builds the runtime that applies the
 * inherited localized string.
 */
using Drasario.Common;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("ToolTip/[ToolTip] Upgrade Workshop button")]
    public class UpgradeWorkshopToolTipSequence : ISpecificToolTipSequence
    {
        #region ISequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new UpgradeWorkshopToolTipRuntimeSequence(this);
        }

        #endregion
    }
}
