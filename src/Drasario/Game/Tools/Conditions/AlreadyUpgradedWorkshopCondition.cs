/*
 * Holds when any building the player owns, according to the player save module, has a rank above
 * 1.
 */
using Drasario.Common;
using Drasario.Core.Tools;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.Game.Tools.Conditions
{
    /// <summary>
    /// Condition for having already upgrade a workshop
    /// </summary>
    [MenuPath("Performance Shop/Already upgraded Workshop")]
    public class AlreadyUpgradedWorkshopCondition : ICondition
    {
        public override bool Evaluate()
        {
            var ownedBuildings = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedBuildings.OwnedBuildings;

            var count = ownedBuildings.Count;

            for (var i = 0; i < count; i++)
            {
                var buildingSave = ownedBuildings[i];
                
                // Rank 1 or less counts as not upgraded; for example, ranks 1, 1, 2 return true at
                // the third entry, while all rank 1 or an empty list return false. Null entries
                // are skipped.
                if (buildingSave == null || buildingSave.Rank <= 1)
                {
                    continue;
                }
                return true;
            }
            return false;
        }
    }
}
