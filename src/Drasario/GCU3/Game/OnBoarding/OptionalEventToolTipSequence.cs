/*
 * Tooltip data step for the optional race; it only builds the runtime that applies the inherited
 * localized string.
 */
using Drasario.Common;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("ToolTip/[ToolTip] Optional Race")]
    public class OptionalEventToolTipSequence : ISpecificToolTipSequence
    {
        #region ISequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new OptionalEventToolTipRuntimeSequence(this);
        }

        #endregion
    }
}
