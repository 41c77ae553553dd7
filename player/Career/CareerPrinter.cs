// What the career holds in the player's save, printed at the end of a run: the wallet's currencies and the vehicles
// owned (each by its model), read from the save strategy's player module.
using System.Collections.Generic;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.Player.Career
{
    public static class CareerPrinter
    {
        public static IEnumerable<string> Lines()
        {
            if (!TrueSingleton<GCU3SaveStrategy>.HasInstance) yield break;
            GCU3PlayerSaveModule module = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            if (module?.PlayerSaveData == null) yield break;
            var money = new List<string>();
            foreach (var currency in module.PlayerSaveData.Wallet.Currencies) money.Add($"{currency.Credits} ({currency.CurrencyTypeId})");
            yield return "player's money: " + (money.Count == 0 ? "none" : string.Join(", ", money));
            var vehicles = new List<string>();
            foreach (var vehicle in module.PlayerSaveData.Vehicles) vehicles.Add($"model {vehicle.ModelDescUniqueID}");
            yield return "player's vehicles: " + (vehicles.Count == 0 ? "none" : string.Join(", ", vehicles));
        }
    }
}
