/*
 * Authored data for the instructions menu step. It holds a serialized list of instruction entries,
 * builds the runtime sequence, and offers ComputeRuntimeParameters, which the runtime calls when
 * its dialog step plays.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.OnBoarding;
using Drasario.Serialization;

using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Menus/Instructions")]
    public sealed class InstructionsMenuSequence : Drasario.Game.OnBoarding.ISequence
    {
        #region SerializableFields

        [DtdSerializeField]
        private List<InstructionsSequenceData> _instructionsDatasList = new List<InstructionsSequenceData>();

        #endregion

        #region IRuntimeSequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new InstructionsMenuRuntimeSequence(this);
        }

        #endregion

        #region public methods

        /// <summary>
        /// Converts each entry, in order, into one InstructionsRuntimeInfos, so the result has the
        /// same count and order as the authored list; an empty list yields an empty result.
        /// </summary>
        public IReadOnlyList<InstructionsRuntimeInfos> ComputeRuntimeParameters()
        {
            List<InstructionsRuntimeInfos> retVal = new List<InstructionsRuntimeInfos>();

            int iIndex;
            int iLength = _instructionsDatasList.Count;
            for (iIndex = 0; iIndex < iLength; iIndex++)
            {
                InstructionsRuntimeInfos instructionsRuntimeInfos = _instructionsDatasList[iIndex].ComputeRuntimeParameters();
                retVal.Add(instructionsRuntimeInfos);
            }

            return retVal;
        }

        #endregion
    }
}
