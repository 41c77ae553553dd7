/*
 * Tooltip data step for the engineer button. It adds nothing to the inherited localized string and
 * only builds the runtime that applies it.
 */
using Drasario.Common;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("ToolTip/[ToolTip] Engineer button")]
    public class EngineerToolTipSequence : ISpecificToolTipSequence
    {
        #region ISequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new EngineerToolTipRuntimeSequence(this);
        }

        #endregion
    }
}
