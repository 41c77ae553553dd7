/*
 * Condition that is true when any building engineer entry in the player's saved owned engineers
 * has at least one associated engineer, and false otherwise, including when there are no entries.
 */
using Drasario.Core.Tools;
using Drasario.GCU3.Save;
using Drasario.Common;
using Drasario.GCU3.Game.Save;

namespace Drasario.Game.Tools.Conditions
{
    [MenuPath("Performance Shop/Already assigned Engineer")]
    public class AlreadyAssignedEngineerCondition : ICondition
    {
        /// <inheritdoc/>
        public override bool Evaluate()
        {
            foreach (GCU3BuildingEngineersSaveData engineerData in GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedEngineers.BuildingEngineersSaveData)
            {
                if (engineerData.AssociatedEngineers.Count > 0)
                {
                    // Stops at the first entry that has an engineer.
                    return true;
                }
            }

            return false;
        }
    }
}
