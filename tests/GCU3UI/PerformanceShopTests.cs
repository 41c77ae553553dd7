using System.Linq;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.GCU3.Vehicle;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The performance shop's jobs, each played from its input file (player/input/shop-*.txt) on the save that
    /// player/input/shop-building.txt leaves (career.txt's path to France's shop, the part workshop placed at cell (1, 0)),
    /// and what it saved found again on the next run.
    /// </summary>
    [Collection("Engine")]
    public class PerformanceShopTests
    {
        private static string s_ShopSave;

        /// <summary>A run from the save that shop-building.txt leaves (played once, its data folder kept).</summary>
        private static TitleScreenRun FromShopSave()
        {
            if (s_ShopSave == null)
            {
                using var first = new TitleScreenRun();
                first.Play("shop-building.txt");
                s_ShopSave = first.KeepSave();
            }
            return new TitleScreenRun(save: s_ShopSave);
        }

        /// <summary>The next run: press start, CAREER goes straight to the shop's free-roam menu.</summary>
        private static void NextRunToShop(TitleScreenRun run)
        {
            run.NextRun();
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6); // the title menu ignores presses for its first frames
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<FreeRoamMenu>() != null, 1500));
        }

        /// <summary>The part workshop placed in France's shop, as its static save module holds it.</summary>
        private static GCU3BuildingSaveData Workshop() =>
            GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().PerformanceShopSaveDataByCountryId
                .Single(shop => (int)shop.Key == Drasario.Player.CountryData.France).Value.Buildings.Single(building => (int)building.BlueprintUID == Drasario.Player.BuildingData.PartWorkshop);

        /// <summary>player/input/shop-dock.txt: the workshop selected, its empty dock asks for a car; the first car chosen is
        /// snapped into it and saved; the next run docks it again.</summary>
        [Fact]
        public void TheCarChosenForTheWorkshopsDockIsDockedAgainOnTheNextRun()
        {
            using var run = FromShopSave();
            run.Play("shop-dock.txt");
            Assert.Equal(5101, (int)Workshop().DockedVehicleModelUID);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            var workshop = PerformanceShopGameMode.Current.CurrentBuildings.OfType<BuildingCarDock>().Single();
            Assert.True(run.RunUntil(() => workshop.DockedActor != null, 300));
        }

        /// <summary>player/input/shop-part.txt: the docked car's light body bought in the workshop (confirmed): paid, crafted, fitted,
        /// the car's rating recomputed, the item claim shown; the next run docks the car with it.</summary>
        [Fact]
        public void ALightBodyBoughtInThePartWorkshopIsFittedAndRaisesTheCarsRating()
        {
            using var run = FromShopSave();
            run.Play("shop-part.txt");
            GCU3PlayerSaveData save = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
            int lightBody = Drasario.Player.VehicleData.Parts(5001)[1];
            Assert.Equal(6000 - Drasario.Player.Career.Prices.LightBodyPrice, save.Wallet.Currencies[0].Credits);
            Assert.Contains(lightBody, save.CraftedParts.CraftedParts.Select(id => (int)id));
            GCU3VehicleSaveData car = (GCU3VehicleSaveData)save.Vehicles.Single();
            Assert.Equal(lightBody, (int)car.PartsData.Single().CurrentPartUniqueID);
            Assert.True(car.PI > 625, $"rating {car.PI}");
            Assert.Contains("ItemClaimMenu", run.Contexts);
            Assert.Empty(run.Exceptions);
            NextRunToShop(run);
            var workshop = PerformanceShopGameMode.Current.CurrentBuildings.OfType<BuildingCarDock>().Single();
            Assert.True(run.RunUntil(() => workshop.DockedActor != null, 300));
            Assert.Equal(lightBody, (int)workshop.DockedActor.SaveData.PartsData.Single().CurrentPartUniqueID);
        }
    }
}
