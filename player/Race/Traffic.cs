// The highway traffic, as its assets and data hold it: the highway race in Database.db (a classic race on the track in
// France whose setup holds its traffic data, so free play lists it under the Highway anatomy), the traffic settings
// it names (the database manager's traffic settings container: two lanes at 70 and 90 km/h, traffic cars of the free
// play's first model, at most 8, between 50 and 300 m of the racers) and the traffic actor's prefab that every race
// mode holds (the actor, which its builder fills with its modules and model), and the root scene's traffic managers.
using UnityEngine;
using UnityEngine.StandIn;
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class Traffic
    {
        public const int Settings = 8101, HighwayRace = 4007;

        public static object Race() => Description("Drasario.GCU3.Catalogs.RaceDescription",
            ("_uniqueId", HighwayRace), ("_editorName", "Highway"), ("_trackUID", RaceSelection.Track), ("_racePlacementProvider", RaceCourse.Grid()),
            ("_raceSetup", F(("_raceModeSetup", New("Drasario.GCU3.Catalogs.ClassicRaceModeSetup", ("_minimumRankingToWin", 1), ("_opponentCount", 0),
                ("_trafficDataSetup", F(("_trafficSettingsUniqueId", Settings))))))));

        public static ScriptableObject SettingsContainer()
        {
            ScriptableObject preset = Asset("Drasario.GCU3.Vehicle.Configuration.VehiclePreset", ("_configuration", F(("_modelUniqueId", RaceSelection.Vehicles[0].model))));
            preset.name = "Traffic_" + RaceSelection.Vehicles[0].model;
            return Asset("Drasario.GCU3.Traffic.TrafficSettingsContainer", ("_trafficSettingsList", new object[] { Asset("Drasario.GCU3.Traffic.TrafficSettings",
                ("_uniqueId", Settings), ("_countryUniqueId", RaceSelection.France), ("_minDistance", 50f), ("_maxDistance", 300f), ("_maxCarCount", 8),
                ("_lanes", new object[] { Lane(70f), Lane(90f) }),
                ("_trafficCarSpawnSettings", new object[] { F(("_carType", "Car"), ("_spawnChancePercentage", 100f),
                    ("_trafficModelsToSpawn", new object[] { F(("_spawnChanceRatio", 1), ("_vehiclesPreset", preset)) })) })) }));
        }

        private static ScriptableObject Lane(float kmh) => Asset("Drasario.GCU3.Traffic.TrafficCarLane", ("_laneSpeed", kmh), ("_pattern", F()));

        /// <summary>The traffic cars' category of physics bodies.</summary>
        public static readonly Unity.Physics.Authoring.PhysicsCategoryTags CarCategory = new Unity.Physics.Authoring.PhysicsCategoryTags { Category02 = true };

        /// <summary>The root scene's managers of the traffic: its actors' factory and its cars' dynamics (their bodies in the
        /// traffic cars' category, colliding with the ground and each other).</summary>
        public static void Managers()
        {
            Add(Obj("TrafficActorFactoryManager"), "Drasario.GCU3.Actor.TrafficActorFactoryManager");
            Add(Obj("TrafficDynamicsManager"), "Drasario.GCU3.Dynamics.TrafficDynamicsManager", ("_trafficCarBelongsTo", CarCategory),
                ("_trafficCarCollidesWith", new Unity.Physics.Authoring.PhysicsCategoryTags { Category00 = true, Category02 = true }));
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
