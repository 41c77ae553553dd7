/*
 * Holds when the main story book currently has a main event, which this condition treats as a
 * story race being startable.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.Game.Tools.Conditions
{
    /// <summary>
    /// Condition for being able to start a Story Race now
    /// </summary>
    [MenuPath("Story/Can start Story Race now")]
    public class CanStartStoryRaceNowCondition : ICondition
    {
        public override bool Evaluate()
        {
            // Only the main event matters; the optional events fetched alongside do not affect the
            // result.
            GCU3StoryProgressionHelper.GetCurrentEvents(GCU3StoryProgressionHelper.GetMainBookUniqueId(), out var mainEvent, out var optEvents);

            return mainEvent != null;
        }
    }
}
