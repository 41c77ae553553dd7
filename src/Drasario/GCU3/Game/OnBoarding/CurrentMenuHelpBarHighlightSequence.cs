/*
 * Authored data for the help-bar highlight step. It stores one serialized help-bar element id,
 * exposes it read-only, and builds the runtime sequence that reads the id back through its
 * Sequence property.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Menu/Current Menu HelpBar Highlight")]
    public class CurrentMenuHelpBarHighlightSequence : Drasario.Game.OnBoarding.ISequence
    {
        #region SerializableFields

        /// <summary>
        /// Stays UniqueId.Invalid until an element is linked in the data.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(HelpBarElement))] private UniqueId _helpBarElementUniqueId = UniqueId.Invalid;

        #endregion

        #region properties

        public UniqueId HelpBarElementUniqueId => _helpBarElementUniqueId;

        #endregion

        #region ISequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new CurrentMenuHelpBarHighlightRuntimeSequence(this);
        }

        #endregion
    }
}
