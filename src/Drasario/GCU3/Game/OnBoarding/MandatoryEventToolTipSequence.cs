/*
 * Tooltip data step for the mandatory race; it only builds the runtime that applies the inherited
 * localized string.
 */
using Drasario.Common;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("ToolTip/[ToolTip] Mandatory Race")]
    public class MandatoryEventToolTipSequence : ISpecificToolTipSequence
    {
        #region ISequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new MandatoryEventToolTipRuntimeSequence(this);
        }

        #endregion
    }
}
