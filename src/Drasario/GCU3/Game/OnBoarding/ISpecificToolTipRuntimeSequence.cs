/*
 * Shared runtime base for tooltip steps. Start runs the base start, lets the subclass apply its
 * tooltip through ApplyToolTip, then sends the finish event, so these steps complete within Start
 * with no waiting.
 */
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
    public abstract class ISpecificToolTipRuntimeSequence : IGenericRuntimeSequence<ISpecificToolTipSequence>
    {
        #region abstract methods

        protected abstract void ApplyToolTip();

        #endregion

        #region constructor

        public ISpecificToolTipRuntimeSequence(ISpecificToolTipSequence sequence)
            : base(sequence)
        {
            ;
        }

        #endregion

        #region IRuntimeSequence

        public override void Start()
        {
            base.Start();
            ApplyToolTip();
            SendFinishEvent();
        }

        #endregion
    }
}
