/*
 * Unlocks an achievement when a part switch applied to the save leaves at least one part of the
 * configured neon type with a non-default addressable reference. OnPartsSwitched ignores switches
 * not applied to the save, then ContainsNeonPart scans the list until IsNeonPart accepts a part.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Achievements
{
    internal sealed class NeonAchievement : IEquippedPartAchievementAgent
    {
        private NeonAchievementParameters _neonAchievementParameters;

        public NeonAchievement(NeonAchievementParameters neonAchievementParameters) : base(neonAchievementParameters)
        {
            _neonAchievementParameters = neonAchievementParameters;
        }

        public override void Dispose()
        {
            _neonAchievementParameters = null;
            base.Dispose();
        }

        /// <summary>
        /// Returns true on the first accepted part; an empty list, or one with no accepted part,
        /// returns false.
        /// </summary>
        private bool ContainsNeonPart(List<VehiclePart> vehicleParts)
        {
            int vehiclePartCount = vehicleParts.Count;
            for (int partIndex = 0; partIndex < vehiclePartCount; partIndex++)
            {
                VehiclePart vehiclePart = vehicleParts[partIndex];
                if (!IsNeonPart(vehiclePart))
                {
                    continue;
                }
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null entries are rejected rather than throwing. A part of the neon type whose
        /// AddressableReference is still default also does not count.
        /// </summary>
        private bool IsNeonPart(VehiclePart vehiclePart)
        {
            if (vehiclePart == null)
            {
                return false;
            }
            
            if (vehiclePart.PartTypeId != _neonAchievementParameters.NeonPartTypeId)
            {
                return false;
            }
            if (vehiclePart.AddressableReference.IsDefault())
            {
                return false;
            }

            return true;
        }

        protected override void OnPartsSwitched(List<VehiclePart> parts, bool applyToSave)
        {
            if (!applyToSave)
            {
                return;
            }
            
            if (ContainsNeonPart(parts))
            {
                UnlockAchievement();
            }
        }
    }
}
