/*
 * Plain settings data for assistance: a range mapping a value onto a multiplier, and a state id
 * paired with the utility score it proposes while active.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;

namespace Drasario.Ai.DOTS
{
    public struct AssistanceMultiplierRange
    {
        #region Properties

        public float ValueForMinMultiplier;
        public float ValueForMaxMultiplier;
        public float MinMultiplier;
        public float MaxMultiplier;

        #endregion

        #region Methods

        public float ClampedIntervalLerp(float value)
        {
            // Passes the endpoints in the order value-for-min, value-for-max, min multiplier, max
            // multiplier.
            return MathUtils.ClampedIntervalLerp(value, ValueForMinMultiplier, ValueForMaxMultiplier, MinMultiplier, MaxMultiplier);
        }

        #endregion
    }

    public struct CommonStateSettingsData
    {
        #region Properties

        public AiFsmStateId aiFsmStateId;
        /// <summary>
        /// ComputeAssistanceUtilityScore uses this as the score it assigns when it exceeds the
        /// current TargetUtilityScore.
        /// </summary>
        public float activeStateUtilityBonus;

        #endregion

        #region Constructors

        public CommonStateSettingsData(AiFsmStateId aiFsmStateId, float activeStateUtilityBonus)
        {
            this.aiFsmStateId = aiFsmStateId;
            this.activeStateUtilityBonus = activeStateUtilityBonus;
        }

        #endregion
    }
}
