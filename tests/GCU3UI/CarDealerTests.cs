using System.Linq;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// France's car dealer's paints and its station's interaction menu, each played from its input file: a paint chosen at the
    /// station (player/input/dealer-paint.txt), the car bought with it and parked in the shop; on the next run
    /// (player/input/dealer-interaction.txt) the parked car shows it, and the station's interaction menu opens the car's
    /// interior view, whose camera the right stick turns.
    /// </summary>
    [Collection("Engine")]
    public class CarDealerTests
    {
        [Fact]
        public void ACarBoughtWithTheChosenPaintKeepsItAndTheStationOpensItsInteriorView()
        {
            string save;
            using (var run = new TitleScreenRun())
            {
                run.Play("dealer-paint.txt");
                GCU3VehicleSaveData car = Assert.Single(GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Vehicles);
                Assert.Equal(Drasario.Player.VehicleData.Palette(0, 1), (int)car.GetVehiclePaint((Drasario.Core.UniqueId)Drasario.Player.VehicleData.BodyZone));
                Assert.Empty(run.Exceptions);
                save = run.KeepSave();
            }

            using var next = new TitleScreenRun(save: save);
            float turned = 0;
            next.Play("dealer-interaction.txt", () =>
            {
                var accessor = next.Focused<VehicleInteriorViewMenu>()?.VehicleInteriorViewActorModule?.VehicleInteriorViewAccessor;
                if (accessor != null) turned = accessor.transform.Find("cinemachineVirtualCamera").localEulerAngles.y;
            });
            Assert.Contains("CarDealerStationInteractionMenu", next.Contexts);
            Assert.Contains("VehicleInteriorViewMenu", next.Contexts);
            Assert.NotEqual(0, turned);
            Assert.NotNull(next.Focused<Drasario.GCU3.UI.PerformanceShop.FreeRoamMenu>());
            Assert.Empty(next.Exceptions);
            var parking = PerformanceShopGameMode.Current.CurrentBuildings.OfType<BuildingCarDock>().Single(dock => (int)dock.BuildingSaveData.BlueprintUID == Drasario.Player.BuildingData.Parking);
            Assert.True(next.RunUntil(() => parking.DockedActor != null, 300));
            var paint = ((VehicleActorCustomizationModule)parking.DockedActor.CustomizationModule).SortedPaintPalettes.Single();
            Assert.Equal(Drasario.Player.VehicleData.Palette(0, 1), (int)paint.VehiclePaint.UniqueId);
        }
    }
}
