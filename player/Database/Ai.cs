// The AI catalogs' data in Database.db: the skills (one profile, the default that the configuration names, with its
// pace), the vehicle AI settings (the default preset, naming one of each settings of the configuration's container, and
// the state machine: grid start, normal and assistance states with their transitions; the highway race's presets alike),
// the GCU3 AI settings (the default preset: overtaking, route planning and heatmap settings; the highway racers' alike)
// and the AI's revving on the grid.
// Each settings holds the values its type starts with; the curves are flat.
using UnityEngine;
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class AiData
    {
        public const int Configuration = 7000, DefaultSkills = 7001, Pace = 7002, Settings = 7101;

        /// <summary>The vehicle AI settings of the preset: path following, avoidance, heatmap, route planning,
        /// extrapolation, racing line to path, steering PID; the state machine and its states.</summary>
        private const int PathFollowing = 7111, Avoidance = 7112, Heatmap = 7113, RoutePlanification = 7114, Extrapolation = 7115,
            RacingLineToPath = 7116, SteeringPid = 7117, Fsm = 7120, GridStart = 7121, Normal = 7122, Assistance = 7123;

        /// <summary>The GCU3 AI settings preset and its overtaking, route planning and heatmap settings.</summary>
        public const int Gcu3Settings = 7201;
        private const int Overtaking = 7211, Gcu3RoutePlanification = 7212, Gcu3Heatmap = 7213;

        /// <summary>The skill modifiers of the configuration, each by its type; the default profile scales each by one
        /// (with none, each modifier would be zero: an opponent's velocity target, braking point and reaction time).</summary>
        private static readonly string[] SkillModifiers = { "BrakingPointVelocityModifier", "BrakingPointCurvatureRadiusModifier",
            "ControlsReactionTimeModifier", "PathFollowingVelocityModifier", "SafetyLateralDistanceModifier", "SafetyNoseToTailDistanceModifier" };

        private static int Modifier(string type) => 7011 + System.Array.IndexOf(SkillModifiers, type);

        public static Fields SkillsData() => CatalogData(
            new[] { Description("Drasario.Racing.Catalogs.Ai.VehicleAiSkillsDescription", ("_uniqueId", DefaultSkills), ("_name", "Default"),
                ("_profile", New("Drasario.Racing.Catalogs.Ai.AiSkillsProfile", ("_uniqueId", DefaultSkills), ("_name", "Default"), ("_skillPaceId", Pace),
                    ("_skillsProfileData", new[] { New("Drasario.Racing.Catalogs.Ai.AiSkillProfileData", ("_skillModifiersData", System.Array.ConvertAll(SkillModifiers,
                        m => New("Drasario.Racing.Catalogs.Ai.AiSkillModifierProfileData", ("_skillModifierId", Modifier(m)), ("_skillModifierRange", Vector2.one))))) })))) },
            Description("Drasario.Racing.Catalogs.Ai.VehicleAiSkillsConfigurationDescription", ("_uniqueId", Configuration), ("_defaultSkillProfileId", DefaultSkills),
                ("_aiSkillModifiersContainer", New("Drasario.Racing.Catalogs.Ai.AiSkillModifiersContainer", ("_skillModifiers",
                    System.Array.ConvertAll(SkillModifiers, m => New("Drasario.Racing.Catalogs.Ai." + m, ("_uniqueId", Modifier(m))))))),
                ("_aiSkillPacesContainer", New("Drasario.Racing.Catalogs.Ai.AiSkillsPaceContainer", ("_skillPaces", new[] {
                    New("Drasario.Racing.Catalogs.Ai.AiSkillPace", ("_uniqueId", Pace), ("_paceCurve", AnimationCurve.Constant(0f, 1f, 0.5f))) })))));

        /// <summary>The presets that the traffic AI manager names (the highway race's racers, 329531, and its traffic cars,
        /// 329053), each with the default's settings.</summary>
        public const int HighwayRacerAi = 329531, TrafficAi = 329053;

        public static Fields SettingsData() => CatalogData(
            new[] { SettingsPreset(Settings, "Default"), SettingsPreset(HighwayRacerAi, "HighwayRacer"), SettingsPreset(TrafficAi, "Traffic") },
            Description("Drasario.Racing.Catalogs.Ai.VehicleAiSettingsConfigurationDescription", ("_uniqueId", Settings - 1), ("_defaultAiSettingsPreset", Settings),
                ("_aiSettingsContainer", SettingsContainer())));

        private static object SettingsPreset(int id, string name) => Description("Drasario.Racing.Catalogs.Ai.VehicleAiSettingsDescription", ("_uniqueId", id), ("_name", name),
            ("_aiSettingsPreset", New("Drasario.Racing.Catalogs.Ai.VehicleAiSettingsPreset", ("_pathFollowingSettingsUID", PathFollowing),
                ("_extrapolationSettingsUID", Extrapolation), ("_heatmapSettingsUID", Heatmap), ("_avoidanceSettingsUID", Avoidance),
                ("_racingLineToPathSettingsUID", RacingLineToPath), ("_routePlanificationSettingsUID", RoutePlanification),
                ("_vehicleAiSteeringControlPidSettingsUID", SteeringPid), ("_vehicleAiFsmStructureSettingsUID", Fsm))));

        private static object SettingsContainer() => New("Drasario.Racing.Catalogs.Ai.VehicleAiSettingsContainer",
            ("_pathFollowingSettings", new[] { New("Drasario.Racing.Catalogs.Ai.VehicleAiPathFollowingSettings", ("_uniqueId", PathFollowing),
                ("_data", New("Drasario.Racing.Catalogs.Ai.VehicleAiPathFollowingSettingsData", ("_steeringTargetData",
                    New("Drasario.Racing.Catalogs.Ai.VehicleAiSteeringTargetSettingsData", ("_targetDistanceCoefFromCurvatureRadiusCurve", AnimationCurve.Constant(0f, 1f, 1f))))))) }),
            ("_avoidanceSettings", Unique("Drasario.Racing.Catalogs.Ai.VehicleAiAvoidanceSettings", Avoidance)),
            ("_heatmapSettings", Unique("Drasario.Racing.Catalogs.Ai.VehicleAiHeatmapSettings", Heatmap)),
            ("_routePlanificationSettings", Unique("Drasario.Racing.Catalogs.Ai.VehicleAiRoutePlanificationSettings", RoutePlanification)),
            ("_extrapolationSettings", Unique("Drasario.Racing.Catalogs.Ai.VehicleAiExtrapolationSettings", Extrapolation)),
            // Its request settings carry the id its blob is registered under (the settings' own id).
            ("_racingLineToPathSettings", new[] { New("Drasario.Racing.Catalogs.Ai.VehicleAiRacingLineToPathSettings", ("_uniqueId", RacingLineToPath),
                ("_data", New("Drasario.Ai.DOTS.RacingLineToPathRequestSettings", ("_uniqueId", RacingLineToPath)))) }),
            // The steering PID keeps a history of its last errors (none would leave it nothing to drop when full).
            ("_steeringControlPidSettings", new[] { New("Drasario.Racing.Catalogs.Ai.VehicleAiSteeringControlPidSettings", ("_uniqueId", SteeringPid),
                ("_data", New("Drasario.Racing.Catalogs.Ai.VehicleAiSteeringControlPidSettingsData", ("_errorHistorySettings", new Drasario.Ai.DOTS.PidErrorHistorySettings(10))))) }),
            ("_fsmSettingsContainer", New("Drasario.Racing.Catalogs.Ai.VehicleAiFsmSettingsContainer",
                // The assistance state (the game's steering assistance on a player's car, whose AI inputs have no priority)
                // bids its bonus alone: over the normal state's score and bonus while that runs (30 + 30).
                ("_vehicleAiStateSettings", new[] { State(GridStart, "GridStartStateSettingsData"), State(Normal, "NormalStateSettingsData"),
                    State(Assistance, "AssistanceStateSettingsData", ("_activeStateUtilityBonus", 100f)) }),
                ("_vehicleAiFsmStructureSettings", new[] { New("Drasario.Racing.Catalogs.Ai.VehicleAiFsmStructureSettings", ("_uniqueId", Fsm),
                    ("_data", New("Drasario.Racing.Catalogs.Ai.VehicleAiFsmStructureSettingsData", ("_defaultStateIndex", 0), ("_stateDefinitions", new[] {
                        StateDefinition(GridStart, Normal, Assistance), StateDefinition(Normal, Assistance), StateDefinition(Assistance, Normal) })))) }))));

        /// <summary>The GCU3 preset that the traffic AI manager names for the highway race's racers, with the default's settings.</summary>
        public const int HighwayRacerGcu3Ai = 329529;

        public static Fields Gcu3SettingsData() => CatalogData(new[] { Gcu3Preset(Gcu3Settings, "Default"), Gcu3Preset(HighwayRacerGcu3Ai, "HighwayRacer") },
            Description("Drasario.GCU3.Catalogs.GCU3AiSettingsConfigurationDescription", ("_uniqueId", Gcu3Settings - 1), ("_defaultAiSettingsPreset", Gcu3Settings),
                ("_aiSettingsContainer", New("Drasario.GCU3.Catalogs.GCU3AiSettingsContainer",
                    ("_overtakingSettings", Unique("Drasario.Ai.DOTS.AiOvertakingSettings", Overtaking)),
                    ("_routePlanificationSettings", Unique("Drasario.GCU3.Catalogs.GCU3AiRoutePlanificationSettings", Gcu3RoutePlanification)),
                    ("_heatmapSettings", Unique("Drasario.GCU3.Catalogs.GCU3AiHeatmapSettings", Gcu3Heatmap))))));

        private static object Gcu3Preset(int id, string name) => Description("Drasario.GCU3.Catalogs.GCU3AiSettingsDescription", ("_uniqueId", id), ("_name", name),
            ("_aiSettingsPreset", New("Drasario.GCU3.Catalogs.GCU3AiSettingsPreset", ("_aiOvertakingSettingsUid", Overtaking),
                ("_aiRoutePlanificationSettingsUid", Gcu3RoutePlanification), ("_heatmapSettingsUid", Gcu3Heatmap))));

        /// <summary>The AI's revving on the grid (the one description the AI builder reads, 334003): how long it pushes
        /// the throttle and how long it waits between two pushes (s).</summary>
        public static Fields RevvData() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.AiRevvDescription", ("_uniqueId", 334003),
            ("_throttlePushDurationRange", new Vector2(0.2f, 0.5f)), ("_throttlePushDelayRange", new Vector2(0.5f, 1.5f))) });

        /// <summary>A list of one settings of the type, with its id and the values it starts with.</summary>
        private static object[] Unique(string typeName, int id) => new[] { New(typeName, ("_uniqueId", id)) };

        private static object State(int id, string data, params (string, object)[] fields) => New("Drasario.Racing.Catalogs.Ai.VehicleAiStateSettings", ("_uniqueId", id),
            ("_name", data.Replace("SettingsData", string.Empty)), ("_data", New("Drasario.Racing.Catalogs.Ai." + data, fields)));

        private static object StateDefinition(int state, params int[] transitions) => New("Drasario.Racing.Catalogs.Ai.VehicleAiFsmStateDefinition",
            ("_stateSettingsId", state), ("_transitionStatesIds", System.Array.ConvertAll(transitions, t => (object)t)));
    }
}
