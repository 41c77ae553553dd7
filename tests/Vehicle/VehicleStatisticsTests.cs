using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Player;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Statistics;
using Drasario.Vehicle;
using Unity.Entities;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Vehicle
{
    [Collection("Engine")]
    public class VehicleStatisticsTests
    {
        // The vehicle selection's statistics of the shipped roadster, as the game computes them: its dynamics run at full
        // throttle from rest on flat ground (shifting up through its six gears) to its top speed, brake, and rate its
        // grip in the telemetry's curves, whose speeds the rating reads in km/h.
        [Fact]
        public void RoadsterStatisticsFromItsDynamics()
        {
            Engine.Reset();
            World world = DefaultWorldInitialization.Initialize("Vehicle statistics test");
            try
            {
                new GameObject("DOTS").AddComponent<CommonDOTSManager>();
                Assets.Register();
                var go = new GameObject("Database");
                go.AddComponent<FileSynchronizer>();
                DatabaseManager manager = SceneFile.Set(go.AddComponent<DatabaseManager>(), ("_scriptableObjects", new[] { RaceSelection.VehicleStatisticsConfiguration() }));
                foreach (var catalog in RootScene.Catalogs) manager.Catalogs.Add((ICatalog)SceneFile.Asset(catalog.type));
                Task loading = manager.LoadingOperation();
                Assert.True(Engine.RunUntil(() => loading.IsCompleted, 5000));

                VehicleDescription roadster = manager.GetCatalog<VehicleCatalog>().Data.Descriptions
                    .Find(vehicle => vehicle.UniqueId.Equals(RaceSelection.Vehicles[0].vehicle));
                VehiclePhysicsDescription physics = manager.GetCatalog<VehiclePhysicsCatalog>().Data.GetDescription(roadster.PhysicsDescriptionId);
                Task<VehicleStatisticsData> computing = VehicleStatisticsHelper.ComputeStatisticsAsync(physics, new DynamicSettings(0f));
                Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return computing.IsCompleted; }, 5000));

                VehicleStatisticsData statistics = computing.Result;
                Assert.InRange(statistics.TimeTo100Kph, 5f, 10f);
                // First gear ends at about 60 km/h: the top speed is reached in the sixth.
                Assert.InRange(statistics.MaxSpeed.ToKmh(), 200f, 260f);
                // The mean speed of the 30, 80 and 200 m curves, rated from 40 to 200 km/h.
                Assert.InRange(statistics.Handling, 300f, 600f);
            }
            finally
            {
                world.Dispose();
                World.DefaultGameObjectInjectionWorld = null;
            }
        }
    }
}
