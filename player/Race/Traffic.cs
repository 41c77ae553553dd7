// The highway traffic, as its assets and data hold it: the highway race in Database.db (a classic race on the track in
// France whose setup holds its traffic data, so free play lists it under the Highway anatomy), the traffic settings
// it names (the database manager's traffic settings container: two lanes at 70 and 90 km/h, traffic cars of the traffic
// vehicle's model, at most 8, between 50 and 300 m of the racers), the traffic vehicle in Database.db (its model, its
// hierarchy, and its physics: a traffic dynamics description of the traffic dynamics catalog, a 1200 kg box of 1.8 by
// 1.1 by 4.4 m, 0.3 m above the ground, with the traffic motion's default values) and the traffic actor's prefab that every race mode holds (the
// actor, which its builder fills with its modules and model), and the root scene's traffic managers.
using Drasario.Common;
using UnityEngine;
using UnityEngine.StandIn;
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class Traffic
    {
        public const int Settings = 8101, HighwayRace = 4007, Vehicle = 5003, Model = 5103, Dynamics = 6201;

        public static object Race() => Description("Drasario.GCU3.Catalogs.RaceDescription",
            ("_uniqueId", HighwayRace), ("_editorName", "Highway"), ("_trackUID", RaceSelection.Track), ("_racePlacementProvider", RaceCourse.Grid()),
            ("_raceSetup", F(("_raceModeSetup", New("Drasario.GCU3.Catalogs.ClassicRaceModeSetup", ("_minimumRankingToWin", 1), ("_opponentCount", 0),
                ("_trafficDataSetup", F(("_trafficSettingsUniqueId", Settings))))))));

        public static ScriptableObject SettingsContainer()
        {
            ScriptableObject preset = Asset("Drasario.GCU3.Vehicle.Configuration.VehiclePreset", ("_configuration", F(("_modelUniqueId", Model))));
            preset.name = "Traffic_" + Model;
            return Asset("Drasario.GCU3.Traffic.TrafficSettingsContainer", ("_trafficSettingsList", new object[] { Asset("Drasario.GCU3.Traffic.TrafficSettings",
                ("_uniqueId", Settings), ("_countryUniqueId", RaceSelection.France), ("_minDistance", 50f), ("_maxDistance", 300f), ("_maxCarCount", 8),
                ("_lanes", new object[] { Lane(70f), Lane(90f) }),
                ("_trafficCarSpawnSettings", new object[] { F(("_carType", "Car"), ("_spawnChancePercentage", 100f),
                    ("_trafficModelsToSpawn", new object[] { F(("_spawnChanceRatio", 1), ("_vehiclesPreset", preset)) })) })) }));
        }

        /// <summary>The traffic vehicle, in the vehicle catalog: its one model and its traffic physics.</summary>
        public static object VehicleDescription() => Description("Drasario.Racing.Catalogs.VehicleDescription", ("_uniqueId", Vehicle),
            ("_vehicleGraphics", F(("_hierarchyAddressableReference", VehicleModels.Hierarchy(Vehicle)))),
            ("_vehicleGameplay", F(("_name", "Traffic"))), ("_vehicleModels", new object[] { F(("_uniqueId", Model), ("_name", "Traffic")) }),
            ("_vehiclePhysics", New("Drasario.GCU3.Catalogs.TrafficVehiclePhysics", ("_trafficDynamicsDescriptionId", Dynamics))));

        /// <summary>The traffic dynamics catalog's data: the traffic vehicle's dynamics.</summary>
        public static Fields DynamicsData() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.TrafficDynamicsDescription",
            ("_uniqueId", Dynamics), ("_name", "Traffic"), ("_colliderShape", "Box"),
            ("_colliderDimensionData", F(("_width", (DtdObscuredFloat)1.8f), ("_height", (DtdObscuredFloat)1.1f), ("_length", (DtdObscuredFloat)4.4f),
                ("_centerOffset", new Vector3(0f, 0.85f, 0f)))),
            ("_dynamicsData", F(("_mass", 1200f), ("_inertiaTensorSize", new Vector3(1.8f, 1.4f, 4.4f))))) });

        private static ScriptableObject Lane(float kmh) => Asset("Drasario.GCU3.Traffic.TrafficCarLane", ("_laneSpeed", kmh), ("_pattern", F()));

        /// <summary>The traffic cars' category of physics bodies.</summary>
        public static readonly Unity.Physics.Authoring.PhysicsCategoryTags CarCategory = new Unity.Physics.Authoring.PhysicsCategoryTags { Category02 = true };

        /// <summary>The root scene's managers of the traffic: its actors' factory and its cars' dynamics (their bodies in the
        /// traffic cars' category, colliding with the ground and each other, but not with the traffic cars they spawn in).</summary>
        public static void Managers()
        {
            Add(Obj("TrafficActorFactoryManager"), "Drasario.GCU3.Actor.TrafficActorFactoryManager");
            Add(Obj("TrafficDynamicsManager"), "Drasario.GCU3.Dynamics.TrafficDynamicsManager", ("_trafficCarBelongsTo", CarCategory),
                ("_trafficCarCollidesWith", new Unity.Physics.Authoring.PhysicsCategoryTags { Category00 = true, Category02 = true }),
                ("_trafficCarIgnoreCollisionOnSpawn", CarCategory));
        }

        /// <summary>The race modes' traffic actor prefab.</summary>
        public static Component ActorPrefab()
        {
            Component actor = null;
            Engine.CreatePrefab("TrafficActor", root => actor = Add(root, "Drasario.GCU3.Actor.TrafficActor"));
            return actor;
        }
    }
}
