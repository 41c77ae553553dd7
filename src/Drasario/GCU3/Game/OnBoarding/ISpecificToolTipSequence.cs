/*
 * Shared authored data for tooltip steps: one serialized localized string, whose identifier the
 * tooltip runtimes pass to their menus or modules.
 */
using Drasario.Core.Localization;
using Drasario.Game.OnBoarding;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
    public abstract class ISpecificToolTipSequence : Drasario.Game.OnBoarding.ISequence
    {
        #region SerializableFields

        [DtdSerializeField] private LocalizedString _toolTipLocalizedString = new LocalizedString();

        #endregion

        #region properties

        public LocalizedString ToolTipLocalizedString => _toolTipLocalizedString;

        #endregion
    }
}
