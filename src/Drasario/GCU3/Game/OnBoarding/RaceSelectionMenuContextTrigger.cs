/*
 * Sets up a menu-context trigger for RaceSelectionMenuContext, and its only logic of its own is
 * building the runtime counterpart.
 */
using Drasario.Core.Game;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
    /// <summary>
    /// Fires when the race selection menu context becomes active.
    /// </summary>
    [MenuPath("Map/[Map] Race Selection Menu")]
    public class RaceSelectionMenuContextTrigger : IMenuContextContextTrigger<RaceSelectionMenuContext>
    {
        /// <summary>
        /// Every call creates a separate runtime object that is handed this configuration instance.
        /// </summary>
        public override Drasario.Game.OnBoarding.IRuntimeContextTrigger ConstructRuntime()
        {
            return new RaceSelectionMenuRuntimeContextTrigger(this);
        }
    }
}
