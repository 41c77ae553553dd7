/*
 * Vehicle preset unlock check that keeps no state of its own. It answers each call from a flag in
 * the displayed-elements save module.
 */
using Drasario.Core;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;
using System;

namespace Drasario.GCU3.Vehicle.Configuration
{
    /// <summary>
    /// Unlocks once the saved data shows the credits were fully displayed.
    /// </summary>
    [Serializable]
    public sealed class CreditsWatchedVehiclePresetUnlockCondition : IVehiclePresetUnlockCondition
    {
        public bool IsUnlocked()
        {
            // Reads the save singleton on every call with nothing cached, so the result follows
            // the current save data.
            return TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3DisplayedElementsSaveModule>().DisplayedElementsSaveData.AreCreditsFullyDisplayed;
        }
    }
}
