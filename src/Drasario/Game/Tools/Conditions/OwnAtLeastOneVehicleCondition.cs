/*
 * Holds when the vehicle list in the player save module has at least one entry, so any owned
 * vehicle satisfies it.
 */
using Drasario.Common;
using Drasario.Core.Tools;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Serialization;

namespace Drasario.Game.Tools.Conditions
{
    /// <summary>
    /// Condition for owning at least one vehicle
    /// </summary>
    [MenuPath("Vehicle/Own at least one Vehicle")]
    public class OwnAtLeastOneVehicleCondition : ICondition
    {
        [DtdSerializeField]
        private bool _includeDLC;
        
        public override bool Evaluate()
        {
            // Any positive count passes; an empty vehicle list fails.
            return GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Vehicles.Count > 0;
        }
    }
}
