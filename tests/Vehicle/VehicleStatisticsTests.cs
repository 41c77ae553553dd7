using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Player;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Statistics;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Vehicle
{
    [Collection("Engine")]
    public class VehicleStatisticsTests
    {
        /// <summary>The shipped roadster's physics, loaded from Database.db by the database manager (with the player's
        /// statistics configuration), and the DOTS manager whose fixed step its dynamics read.</summary>
        private static VehiclePhysicsDescription LoadRoadster()
        {
            Engine.Reset();
            DefaultWorldInitialization.Initialize("Vehicle statistics test");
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
            return manager.GetCatalog<VehiclePhysicsCatalog>().Data.GetDescription(roadster.PhysicsDescriptionId);
        }

        private static T Run<T>(Task<T> task)
        {
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return task.IsCompleted; }, 5000));
            World.DefaultGameObjectInjectionWorld.Dispose();
            World.DefaultGameObjectInjectionWorld = null;
            return task.Result;
        }

        // The vehicle selection's statistics of the roadster, as the game computes them: its dynamics run at full
        // throttle from rest on flat ground (shifting up through its six gears) to its top speed, brake, and rate its
        // grip in the telemetry's curves, whose speeds the rating reads in km/h.
        [Fact]
        public void RoadsterStatisticsFromItsDynamics()
        {
            VehicleStatisticsData statistics = Run(VehicleStatisticsHelper.ComputeStatisticsAsync(LoadRoadster(), new DynamicSettings(0f)));

            Assert.InRange(statistics.TimeTo100Kph, 5f, 10f);
            // First gear ends at about 60 km/h: the top speed is reached in the sixth.
            Assert.InRange(statistics.MaxSpeed.ToKmh(), 200f, 260f);
            // The mean speed of the 30, 80 and 200 m curves, rated from 40 to 200 km/h.
            Assert.InRange(statistics.Handling, 300f, 700f);
        }

        // The AI's straight-line motion data of the roadster, measured by the game's generator: braking hard from
        // 100 km/h with the wheel turned to its stop, the car still slows at more than 0.5 g, its tyres holding it
        // laterally (it neither slides on nor spins).
        [Fact]
        public void RoadsterBrakesWhileSteering()
        {
            DynamicsData dynamics = LoadRoadster().GetDynamicsDataDynamicsMode(VehiclePhysicsDescription.DynamicsMode.Normal).DynamicsData;
            LinearMotionData[] motion = Run(MotionDataGenerationJob.AddRequest((CarDynamicsData)dynamics, 0f));

            LinearMotionData at100 = System.Array.Find(motion, data => data.LongitudinalVelocity * Speed.MS_TO_KMH >= 100f);
            Assert.True(at100.MaxBrakingMeasureWithSteering0_00.LocalAcceleration.z < -9f);
            Assert.True(at100.MaxBrakingMeasureWithSteering1_00.LocalAcceleration.z < -5f);
        }

        // A vehicle that never reaches 200 km/h has its time to 200 km/h reported as -1: rated on a 30 to 4 s scale, it
        // gets the lowest rating, the one of 30 s, and not the top one that a time near 0 s would get.
        [Fact]
        public void NeverReaching200KmphGetsTheLowestRating()
        {
            Engine.Reset();
            var configuration = (IVehicleStatisticsConfiguration)SceneFile.Asset("Drasario.Racing.Vehicle.Statistics.ImprovedPowerBasedVehicleStatisticsConfiguration",
                ("_timeTo200Kmph", SceneFile.F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 30f), ("MaxValue", 4f), ("Weight", 1f))),
                ("_maxVelocityInKmph", SceneFile.F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 100f), ("MaxValue", 300f), ("Weight", 0f))),
                ("_maxSpecificPowerInHP", SceneFile.F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 50f), ("MaxValue", 500f), ("Weight", 0f))),
                ("_brakingDistanceFrom200Kmph", SceneFile.F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 250f), ("MaxValue", 100f), ("Weight", 0f))),
                ("_velocitySharp", SceneFile.F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 40f), ("MaxValue", 200f), ("Weight", 0f))),
                ("_velocityMedium", SceneFile.F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 40f), ("MaxValue", 200f), ("Weight", 0f))),
                ("_velocityLarge", SceneFile.F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 40f), ("MaxValue", 200f), ("Weight", 0f))));
            var subPIs = new System.Collections.Generic.List<float> { -1f, -1f, -1f };

            float pi = configuration.ComputePI(new TelemetryGenerationComponent(true, 30f, 80f, 200f), ref subPIs);

            Assert.Equal(0f, pi, 3);
        }

        // The same statistics built twice are equal, and so hash alike: a set keeps one of them.
        [Fact]
        public void EqualStatisticsHashAlike()
        {
            VehicleStatisticsData Build() => new VehicleStatisticsData(Weight.FromKilograms(1200f), Speed.FromKmh(230f), 6.5f, 21f,
                300f, Distance.FromMeters(36f), 450f, 520f);
            var set = new System.Collections.Generic.HashSet<VehicleStatisticsData> { Build(), Build() };

            Assert.Single(set);
        }
    }
}
