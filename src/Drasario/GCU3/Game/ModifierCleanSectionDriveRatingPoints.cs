/*
 * Passive modifier for drive rating points that applies its computation only when the caller
 * passes exactly the clean-section flag string. Any other object gives 0.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierCleanSectionDriveRatingPoints : IValueModifierPassive
    {
        private const string CLEAN_SECTION_PASSIVE_FLAG = "CLEAN_SECTION_PASSIVE_FLAG";
        
        #region IValueModifierPassive Implementation

        public override int GetFlatModification(int currentValue, object optionalObject)
        {
            if (optionalObject != null &&
                optionalObject is string str &&
                str == CLEAN_SECTION_PASSIVE_FLAG)
            {
                return MakeFinalComputation(currentValue);
            }
            
            return 0;
        }

        #endregion
    }
}
