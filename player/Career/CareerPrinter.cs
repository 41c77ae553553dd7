// What the career holds in the player's save, printed at the end of a run: the wallet's currencies, the vehicles
// owned (each by its model, with its rating and the parts fitted, once it has been built), the parts crafted and the buildings owned and not placed, read from the save strategy's player module; and the
// buildings placed in France's performance shop (its cell, orientation and rank, and the car docked in it), read from the static shop module;
// the engineers in the shop's scene (where each stands, and the spot it works or rests at);
// and whether the first chapter's race is completed, the current chapter and the events completed, read from the story's progression; each onboarding container's state and current step, read from its save module.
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
            foreach (var vehicle in module.PlayerSaveData.Vehicles)
            {
                var parts = new List<string>();
                foreach (var part in vehicle.PartsData) parts.Add(part.CurrentPartUniqueID.ToString());
                vehicles.Add($"model {vehicle.ModelDescUniqueID}" + (parts.Count == 0 ? "" : $" (rating {vehicle.PI:0}, parts {string.Join(" ", parts)})"));
            }
            yield return "player's vehicles: " + (vehicles.Count == 0 ? "none" : string.Join(", ", vehicles));
            yield return "player's crafted parts: " + (module.PlayerSaveData.CraftedParts.CraftedParts.Count == 0 ? "none" : string.Join(", ", module.PlayerSaveData.CraftedParts.CraftedParts));
            var engineers = new List<string>();
            foreach (var engineer in module.PlayerSaveData.OwnedEngineers.OwnedEngineers) engineers.Add($"engineer {engineer.EngineerPersonalID}");
            foreach (var building in module.PlayerSaveData.OwnedEngineers.BuildingEngineersSaveData) engineers.Add($"blueprint {building.BuildingBlueprintId}: engineers {string.Join(" ", building.AssociatedEngineers)}");
            yield return "player's engineers: " + (engineers.Count == 0 ? "none" : string.Join(", ", engineers))
                + "; passives: " + (module.PlayerSaveData.PassivesSaveData.OwnedPassives.Count == 0 ? "none" : string.Join(" ", module.PlayerSaveData.PassivesSaveData.OwnedPassives));
            var owned = new List<string>();
            foreach (var building in module.PlayerSaveData.OwnedBuildings.OwnedBuildings) owned.Add($"blueprint {building.BlueprintUID}");
            yield return "player's buildings not placed: " + (owned.Count == 0 ? "none" : string.Join(", ", owned));
            var shops = GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>()?.PerformanceShopSaveDataByCountryId;
            if (shops == null) yield break;
            var placed = new List<string>();
            foreach (var shop in shops) if ((int)shop.Key == CountryData.France) foreach (var building in shop.Value.Buildings) placed.Add($"blueprint {building.BlueprintUID} at cell ({building.MainCellX}, {building.MainCellZ}) {building.Orientation} rank {building.Rank}"
                + (building.DockedVehicleModelUID != Drasario.Core.UniqueId.Invalid ? $" docking model {building.DockedVehicleModelUID}" : ""));
            yield return "France's shop's buildings: " + (placed.Count == 0 ? "none" : string.Join(", ", placed));
            var spawned = new List<string>();
            foreach (var engineer in UnityEngine.Object.FindObjectsByType<Drasario.GCU3.Game.GCU3Engineer>(UnityEngine.FindObjectsSortMode.None))
                spawned.Add($"engineer at {engineer.transform.position}" + (engineer.CurrentPOI == null ? "" : $" {(engineer.IsAssignedForWork ? "working" : "resting")} at spot {engineer.CurrentPOI.Identifier} {engineer.CurrentPOI.Location}"));
            if (spawned.Count > 0) yield return "France's shop's engineers: " + string.Join(", ", spawned);
            if (Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story.GCU3StoryProgressionHelper.TryIsEventCompleted((Drasario.Core.UniqueId)StoryData.Event, out bool completed))
                yield return "the first chapter's race: " + (completed ? "completed" : "not completed");
            var story = GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>()?.StoryProgressionSaveData;
            if (story == null || !story.TryGetBookProgression((Drasario.Core.UniqueId)StoryData.Book, out var book)) yield break;
            var done = new List<string>();
            foreach (var chapter in book.Chapters) foreach (var ev in chapter.Events) if (ev.CompletionState == CompletionState.Completed) done.Add(ev.UniqueId.ToString());
            foreach (var container in GCU3SaveStrategy.Instance.GetModule<GCU3OnBoardingSaveModule>().SaveData.ConstructSaveDataNewList())
                yield return $"onboarding: container {container.UniqueId} {container.State}, step {(container.StepSystemSaveData as Drasario.Game.OnBoarding.SequentialStepsSaveData)?.CurrentStepId}";
            yield return $"story: current chapter {(book.TryGetCurrentChapterProgressionSaveData(out var current) ? current.UniqueId.ToString() : "none")}; events completed: " + (done.Count == 0 ? "none" : string.Join(" ", done));
        }
    }
}
