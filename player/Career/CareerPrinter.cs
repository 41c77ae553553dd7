// What the career holds in the player's save, printed at the end of a run: the wallet's currencies, the vehicles
// owned (each by its model, with its rating and the parts fitted, once it has been built, and its paint in each zone), the parts crafted and the buildings owned and not placed, read from the save strategy's player module; and the
// buildings placed in France's performance shop (its cell, orientation and rank, and the car docked in it), read from the static shop module;
// the engineers in the shop's scene (where each stands, and the spot it works or rests at); the cars shown in the scene (each
// vehicle actor's model and the paint its customization applies in each zone);
// whether the first chapter's race is completed, the story's current chapter and its completed events, and the country last visited,
// read from the story's progression; each onboarding container's state and current step, read from its save module.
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
            var paints = new List<string>();
            foreach (var vehicle in module.PlayerSaveData.Vehicles) foreach (var paint in vehicle.PaintsData) paints.Add($"model {vehicle.ModelDescUniqueID} zone {paint.ZoneUniqueID} paint {paint.AppliedPaintUniqueID}");
            if (paints.Count > 0) yield return "player's vehicles' paints: " + string.Join(", ", paints);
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
            var cars = new List<string>();
            foreach (var actor in UnityEngine.Object.FindObjectsByType<Drasario.Racing.Actor.VehicleActor.VehicleActor>(UnityEngine.FindObjectsSortMode.None))
                if (actor.CustomizationModule is Drasario.Racing.Actor.VehicleActor.VehicleActorCustomizationModule customization && actor.VehicleModel != null)
                    foreach (var paint in customization.SortedPaintPalettes) cars.Add($"model {actor.VehicleModel.UniqueId} painted {paint.VehiclePaint?.GetLocalizedName()} ({paint.VehiclePaint?.UniqueId})");
            if (cars.Count > 0) yield return "cars shown: " + string.Join(", ", cars);
            if (Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story.GCU3StoryProgressionHelper.TryIsEventCompleted((Drasario.Core.UniqueId)StoryData.Event, out bool completed))
                yield return "the first chapter's race: " + (completed ? "completed" : "not completed");
            var story = Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story.GCU3StoryProgressionHelper.GetStoryProgressionSaveData();
            if (story == null || story.Books.Count == 0) yield break;
            var book = story.Books[0];
            Drasario.Core.UniqueId bookId = book.UniqueId;
            if (Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story.GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(in bookId, out var chapter))
                yield return $"the story's current chapter: {chapter.Name} ({chapter.UniqueId})";
            var done = new List<string>();
            foreach (var saved in book.Chapters) foreach (var storyEvent in saved.Events) if (storyEvent.CompletionState == CompletionState.Completed) done.Add(storyEvent.UniqueId.ToString());
            foreach (var storyEvent in book.InfiniteChapter.Events) if (storyEvent.CompletionState == CompletionState.Completed) done.Add(storyEvent.UniqueId.ToString());
            yield return "the story's completed events: " + (done.Count == 0 ? "none" : string.Join(", ", done));
            int country = (int)story.LastVisitedCountryUid;
            yield return "the story's last visited country: " + (country == CountryData.Japan ? "Japan" : country == CountryData.France ? "France" : "none");
            foreach (var container in GCU3SaveStrategy.Instance.GetModule<GCU3OnBoardingSaveModule>().SaveData.ConstructSaveDataNewList())
                yield return $"onboarding: container {container.UniqueId} {container.State}, step {(container.StepSystemSaveData as Drasario.Game.OnBoarding.SequentialStepsSaveData)?.CurrentStepId}";
        }
    }
}
