/*
 * Unlocks an achievement when, after a part switch that is applied to the save, every equipped
 * part whose type is in the parameters' eligible list has reached its required level.
 * OnPartsSwitched drops switches that are not applied to the save. EvaluateCondition then walks
 * the part list, counting eligible parts with IsEligibleGCXPart and, among those, the parts that
 * reach the level with IsPartGCX. Brake parts are held to their own minimum level, and every other
 * eligible type uses the shared minimum. The parameters reference is kept until Dispose clears it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    internal sealed class FullGCXPartsAchievement : IEquippedPartAchievementAgent
    {
        private FullGCXPartsAchievementParameters _fullGCXPartsAchievementParameters;

        public FullGCXPartsAchievement(FullGCXPartsAchievementParameters fullGCXPartsAchievementParameters) : base(fullGCXPartsAchievementParameters)
        {
            _fullGCXPartsAchievementParameters = fullGCXPartsAchievementParameters;
        }

        public override void Dispose()
        {
            _fullGCXPartsAchievementParameters = null;
            base.Dispose();
        }

        /// <summary>
        /// Compares the two counts, so a single eligible part below its level makes the result
        /// false; parts of other types never affect it. Example: an eligible part at the level, an
        /// eligible part below it and one other part give eligible 2 and GCX 1, so the result is
        /// false. An empty list, or one with no eligible parts, gives 0 == 0 and returns true.
        /// </summary>
        private bool EvaluateCondition(List<VehiclePart> vehicleParts)
        {
            int vehiclePartCount = vehicleParts.Count;
            int eligibleGCXPartCount = 0;
            int gcxPartCount = 0;
            for (int partIndex = 0; partIndex < vehiclePartCount; partIndex++)
            {
                VehiclePart vehiclePart = vehicleParts[partIndex];
                if (IsEligibleGCXPart(vehiclePart))
                {
                    eligibleGCXPartCount++;

                    // Only eligible parts that reach the level add to gcxPartCount.
                    if (IsPartGCX(vehiclePart))
                    {
                        gcxPartCount++;
                    }
                }
            }
            
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.FullGCXPartsAchievementTag>(GetType().Name, 
                "Evaluating the Full GCX Condition after part switched.\n"
                + $"Parts Count = {vehiclePartCount}\n"
                + $"Eligible GCX Part Count = {eligibleGCXPartCount}\n"
                + $"GCX Part Count = {gcxPartCount}");

            return eligibleGCXPartCount == gcxPartCount;
        }

        /// <summary>
        /// Scans the parameters' eligible type ids by index and returns true on the first id equal
        /// to the part's type; an empty id list or no match returns false.
        /// </summary>
        private bool IsEligibleGCXPart(VehiclePart vehiclePart)
        {
            int eligibleGCXPartTypeIdCount = _fullGCXPartsAchievementParameters.EligibleGCXPartTypeIdCount;
            for (int eligibleGCXPartTypeIdIndex = 0; eligibleGCXPartTypeIdIndex < eligibleGCXPartTypeIdCount; eligibleGCXPartTypeIdIndex++)
            {
                UniqueId eligibleGCXPartTypeId = _fullGCXPartsAchievementParameters.GetEligibleGCXPartTypeIdAt(eligibleGCXPartTypeIdIndex);
                if (vehiclePart.PartTypeId != eligibleGCXPartTypeId)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The brake type is tested first, so a brake part is compared only with MinBrakeGCXLevel
        /// and never with MinGCXLevel. Example: with a brake minimum of 3 and a general minimum of
        /// 5, a level 4 brake passes while a level 4 part of another type fails.
        /// </summary>
        private bool IsPartGCX(VehiclePart vehiclePart)
        {
            int partLevel = vehiclePart.Level;
            if (vehiclePart.PartTypeId == _fullGCXPartsAchievementParameters.BrakePartTypeId)
            {
                return partLevel >= _fullGCXPartsAchievementParameters.MinBrakeGCXLevel;
            }
            return partLevel >= _fullGCXPartsAchievementParameters.MinGCXLevel;
        }

        /// <summary>
        /// Only switches with applyToSave set are evaluated; when the condition fails nothing
        /// happens.
        /// </summary>
        protected override void OnPartsSwitched(List<VehiclePart> parts, bool applyToSave)
        {
            if (!applyToSave)
            {
                return;
            }

            if (EvaluateCondition(parts))
            {
                UnlockAchievement();
            }
        }
    }
}
