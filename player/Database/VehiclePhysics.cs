// The vehicle physics catalog's data in Database.db: the vehicles' physics descriptions (a vehicle's _physicsDescriptionId
// names one of Descriptions), and the configuration with the contexts shared by all vehicles, each from its catalog.
// Each description holds, for each dynamics mode, the car's dynamics data: a small rear-driven road car (about 1200 kg, 150 kW at 6500 rpm,
// six gears, 0.31 m wheels on a 2.4 m wheelbase), its levels of parameters (the body lighter at level 1), and the straight-line motion data (the
// AI's, at each level) that the game's own generator (MotionDataGenerationJob) measures from those dynamics, as the editor's tool does.
// Units are the dynamics' own: engine velocities in rad/s, torque curves in N.m against rpm, inertias in kg.m2, aero
// curves in kg against km/h.
using Drasario.Common;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using UnityEngine;
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class VehiclePhysicsData
    {
        public const int Roadster = 6001, Coupe = 6002;

        /// <summary>The contexts that every vehicle's dynamics hold (the configuration's), each the one description of
        /// its catalog, at its defaults: back on track, wall impact, wall damping, in the air.</summary>
        public const int BackOnTrackContext = 6101, WallImpactContext = 6102, WallDampingContext = 6103, AirContext = 6104;

        /// <summary>The physics descriptions, each a VehiclePhysicsDescription: the roadster, and the coupe a little
        /// heavier with a little more torque.</summary>
        private static object[] Descriptions() => new[] { Physics(Roadster, "Roadster", 1150f, 1f), Physics(Coupe, "Coupe", 1250f, 1.08f) };

        public static Fields Data() => CatalogData(Descriptions(), Description("Drasario.Racing.Catalogs.VehiclePhysicsConfigurationDescription",
            ("_contextDataConfigurationsForAllVehicles", new object[] { F(("_contextDescriptionId", BackOnTrackContext)),
                F(("_contextDescriptionId", WallImpactContext)), F(("_contextDescriptionId", WallDampingContext)), F(("_contextDescriptionId", AirContext)) })));

        public static Fields BackOnTrack() => Context("Drasario.GCU3.Catalogs.BackOnTrackExecutionContextDescription", BackOnTrackContext);
        public static Fields WallImpact() => Context("Drasario.Racing.Catalogs.WallImpactContextDescription", WallImpactContext);
        public static Fields WallDamping() => Context("Drasario.Racing.Catalogs.WallDampingContextDescription", WallDampingContext);
        public static Fields Air() => Context("Drasario.Racing.Catalogs.AirContextDescription", AirContext);

        private static Fields Context(string typeName, int id) => CatalogData(new[] { Description(typeName, ("_uniqueId", id), ("_name", "Default")) });

        private static object Physics(int id, string name, float mass, float torqueScale)
        {
            string[] names = { "Normal", "OffRoad", "Arcade", "Full", "Standard" };
            var modes = new object[names.Length];
            for (int i = 0; i < modes.Length; i++)
            {
                object car = Car(mass, torqueScale);
                modes[i] = New("Drasario.Racing.Catalogs.VehiclePhysicsDescription+DynamicsDataDynamicsMode",
                    ("_dynamicsMode", names[i]), ("_dynamicsData", Set(car, ("_linearMotionParamsDataContainer", F(("_paramsDatas", new object[] {
                        F(("_straightLineMotionDatas", MotionDataGenerationJob.AddRequest((CarDynamicsData)car, 0f).GetAwaiter().GetResult())),
                        F(("_level", 1f), ("_straightLineMotionDatas", MotionDataGenerationJob.AddRequest((CarDynamicsData)car, 1f).GetAwaiter().GetResult())) }))))));
            }
            return Description("Drasario.Racing.Catalogs.VehiclePhysicsDescription", ("_uniqueId", id), ("_name", name), ("_dynamicsDatas", modes));
        }

        private static object Car(float mass, float torqueScale) => New("Drasario.Vehicle.CarDynamicsData",
            ("_driveMode", "RearWheels"),
            ("_engineData", Engine(torqueScale)),
            ("_gearBoxData", F(
                ("_gearInertias", new[] { 0.01f, 0.01f, 0.02f }),
                ("_reverseTime", 0.5f), ("_autoShiftUpCoefficient", 0.95f), ("_autoShiftDownCoefficient", 0.6f),
                ("_minRatioId", "First"), ("_maxRatioId", "Sixth"), ("_outputShaftData", Shaft(0.01f, 0.02f)),
                // Reverse, neutral, first to sixth, seventh to ninth unused, final drive.
                ("_paramsDataContainer", F(("_paramsDatas", new object[] { F(("_efficiency", (DtdObscuredFloat)0.92f), ("_shiftTimeUp", 0.15f),
                    ("_shiftTimeDown", 0.1f), ("_ratios", new[] { -3.3f, 0f, 3.5f, 2.1f, 1.5f, 1.15f, 0.93f, 0.78f, 0f, 0f, 0f, 3.9f })) }))))),
            ("_clutchData", F(("_inertiaList", new[] { 0.02f, 0.02f }), ("_engagingTime", 0.15f), ("_disengagingTime", 0.05f),
                ("_outputShaftData", Shaft(0.01f, 0.01f)))),
            ("_antiPitchCoefficient", 0.7f), ("_antiRollCoefficient", 0.6f), ("_maxPenaltyCoefficient", 0.5f),
            ("_brakingControlData", F(("_handBrakeSlipRatioCurve", Curve(0f, -1f, 300f, -1f)), ("_handBrakeDampingCoefficient", 5f))),
            ("_steeringControlData", F(
                ("_positionDamper", F(("_maxValue", 1f), ("_defaultMaxVelocity", 4f), ("_convergenceTime", 0.1f))),
                ("_maxVelocityCurve", Curve(0f, 5f, 200f, 2f)), ("_convergenceTimeCurve", Curve(0f, 0.1f)),
                ("_maxAngleInDegCurve", Curve(0f, 35f, 50f, 20f, 100f, 10f, 200f, 5f)))),
            // The body at level 0, and lightened by 10% at level 1 (the weight reduction part's full influence).
            ("_paramsDataContainer", F(("_paramsDatas", new object[] { F(("_mass", (DtdObscuredFloat)mass),
                ("_inertiaTensorSize", (DtdObscuredVector3)new Vector3(1.7f, 1.2f, 4f)), ("_maxVelocityInKmph", (DtdObscuredFloat)260f)),
                F(("_level", 1f), ("_mass", (DtdObscuredFloat)(mass * 0.9f)),
                ("_inertiaTensorSize", (DtdObscuredVector3)new Vector3(1.7f, 1.2f, 4f)), ("_maxVelocityInKmph", (DtdObscuredFloat)260f)) }))),
            // Both output shafts: the differential's side, and the axle's two wheels (0.8 kg.m2 each).
            ("_differentialData", F(("_firstOutputShaftData", Shaft(0.05f, 1.6f)), ("_secondOutputShaftData", Shaft(0.05f, 1.6f)))),
            ("_fourWheelElementData", F(
                // The rear tyres grip more sideways and brake less (the car understeers and stays straight under braking).
                ("_axleDataArray", new object[] { Axle(1.25f, 32000f, 1f, -0.1f, false), Axle(-1.15f, 30000f, 1.15f, -0.05f, true) }),
                ("_wheelBase", 2.4f), ("_loadBalancingRatio", 0.52f), ("_centerOfMassLocalOffsetY", 0.45f), ("_aeroLoadBalance", 0.45f),
                // Side drag of about 2.5 m2, downforce of a road car, none from the ground.
                ("_aeroLateralDampingInKgCurve", Curve(0f, 0f, 50f, 29f, 100f, 118f, 150f, 265f)),
                ("_aeroLoadInKgCurve", Curve(0f, 0f, 300f, 30f)), ("_aeroGroundLoadInKgCurve", Curve(0f, 0f)),
                ("_resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve", Curve(0f, 1f, 90f, 1f)),
                ("_resistantTorqueCoefficientAgainstAbsSlipRatioCurve", Curve(0f, 1f, 1f, 1f)),
                // Drag: rolling resistance and 0.65 m2 of drag area.
                ("_paramsDataContainer", F(("_paramsDatas", new object[] { F(
                    ("_aeroDampingInKgCurve", Curve(0f, 15f, 50f, 22f, 100f, 46f, 150f, 84f, 200f, 138f, 250f, 207f, 300f, 291f))) }))))));

        /// <summary>150 kW at 6500 rpm (260 N.m at 4500 rpm) times the torque scale; red line 7000 rpm, idle 850 rpm.</summary>
        private static Fields Engine(float scale) => F(
            ("_starterTorqueCurve", Curve(0f, 60f, 1000f, 0f)),
            ("_noThrottleTorqueCurve", Curve(0f, 0f, 1000f, -15f, 7500f, -55f)),
            ("_torqueCurve", Curve(0f, 120f * scale, 800f, 150f * scale, 2000f, 210f * scale, 3500f, 250f * scale, 4500f, 260f * scale,
                5500f, 250f * scale, 6500f, 220f * scale, 7000f, 195f * scale, 7500f, 150f * scale)),
            ("_lowRpmTorqueCurve", Curve(0f, 0f)), ("_highRpmTorqueCurve", Curve(0f, 0f)),
            ("_deceleration", -500f), ("_acceleration", 1000f),
            ("_idleVelocity", 850f * Constants.RpmToRps), ("_redLine", 7000f * Constants.RpmToRps), ("_maxVelocity", 7200f * Constants.RpmToRps),
            ("_startingTime", 1f), ("_stallingTime", 1f), ("_limiterTime", 0.1f),
            ("_pedalPressingTimeCurve", Curve(0f, 0.2f, 300f, 0.2f)),
            ("_outputShaftData", Shaft(0.12f, 0.02f)),
            ("_paramsDataContainer", F(("_paramsDatas", new object[] { F() }))));

        /// <summary>An axle at z (front positive) with its two 0.31 m wheels 1.5 m apart, its tyres' lateral grip, the slip its
        /// brakes hold; the rear one with the handbrake.</summary>
        private static Fields Axle(float z, float springStiffness, float grip, float brakingSlip, bool handbrake) => F(
            ("_localPositionZ", z), ("_localPositionY", 0.31f), ("_width", 1.5f), ("_mass", 40f), ("_frictionImpulsesCombination", 1f),
            ("_degreeOfFreedom", new[] { 0f, 0f }), ("_isBrakingControlEnabled", true), ("_isHandbrakeEnabled", handbrake),
            ("_wheelData", F(("_radius", 0.31f), ("_width", 0.2f), ("_mass", 20f), ("_bumpDamping", 2000f), ("_reboundDamping", 2800f),
                ("_maxDamperForce", 6000f), ("_maxNormalVelocity", 3f), ("_springStiffnessAtRest", springStiffness),
                ("_lowerStop", -0.12f), ("_upperStop", 0.1f), ("_upperStopStiffness", 150000f), ("_upperStopBumpDamping", 4000f),
                ("_upperStopReboundDamping", 4000f), ("_minAngularVelocityToSlip", 10f), ("_minDriftCoefficientToSlipLaterally", 0.3f),
                ("_minSlipRatioToSlipLongitudinally", 1f))),
            ("_paramsDataContainer", F(("_paramsDatas", new object[] { F() }))),
            // Friction coefficients against the slip angle (degrees) and the slip ratio.
            ("_lateralFrictionCurve", Curve(0f, grip, 6f, 1.15f * grip, 15f, 1.1f * grip, 40f, grip, 90f, 0.95f * grip)),
            ("_longitudinalFrictionCurve", Curve(0f, 1f, 0.1f, 1.15f, 0.3f, 1f, 1f, 0.8f)),
            ("_brakingSlipRatioCurve", Curve(0f, brakingSlip, 300f, brakingSlip)), ("_brakingSlipRatioCurveMinVelocityInKmph", 5f));

        private static Fields Shaft(float inputInertia, float outputInertia) =>
            F(("_inputShaftAnchorData", F(("_inertia", inputInertia))), ("_outputShaftAnchorData", F(("_inertia", outputInertia))));

        /// <summary>A curve through (time, value) pairs, straight between its keys.</summary>
        private static AnimationCurve Curve(params float[] points)
        {
            var keys = new Keyframe[points.Length / 2];
            for (int i = 0; i < keys.Length; i++) keys[i] = new Keyframe(points[2 * i], points[2 * i + 1]);
            for (int i = 0; i < keys.Length; i++)
            {
                float before = i > 0 ? Slope(keys[i - 1], keys[i]) : i + 1 < keys.Length ? Slope(keys[i], keys[i + 1]) : 0f;
                float after = i + 1 < keys.Length ? Slope(keys[i], keys[i + 1]) : before;
                keys[i].inTangent = before;
                keys[i].outTangent = after;
            }
            return new AnimationCurve(keys);
        }

        private static float Slope(Keyframe a, Keyframe b) => (b.value - a.value) / (b.time - a.time);
    }
}
