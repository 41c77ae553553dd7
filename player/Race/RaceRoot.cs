// What the race reads from the root scene, built in code as the scene and its assets would hold them: the
// managers that the race looks up (the vehicle and traffic actors' factories, the AI's update rates, the force feedback, the qualities (each
// its default, the debug handler off as a build without the debug menu), the cameras with their default camera) and the scriptable objects that the database manager holds for the
// race (the racing line's project settings, the race markers' models).
using UnityEngine;
using UnityEngine.StandIn;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class RaceRoot
    {
        /// <summary>The race's managers, each on its own object of the root scene.</summary>
        public static void Build()
        {
            Add(Obj("VehicleActorFactoryManager"), "Drasario.Racing.Actor.VehicleActor.VehicleActorFactoryManager");
            Traffic.Managers();
            Add(Obj("AiConfigManager"), "Drasario.Ai.DOTS.AiConfigManager");
            Add(Obj("ForceFeedbackManager"), "Drasario.Racing.Game.ForceFeedbackManager");
            Add(Obj("QualityManager"), "Drasario.Common.Quality.QualityManager",
                ("_debugHandler", New("Drasario.Common.Quality.Debug.QualityManagerDebugHandler", ("_enabled", false))));
            Add(Obj("CameraManager"), "Drasario.Game.Camera.CameraManager", ("_defaultCameraPrefab", CameraPrefab("DefaultCamera")));
            VehicleModels.Register();
            RaceMenus.CinematicIntro();
        }

        /// <summary>A camera prefab: the camera and the brain that blends its virtual cameras.</summary>
        public static Camera CameraPrefab(string name)
        {
            Camera camera = null;
            Engine.CreatePrefab(name, root =>
            {
                camera = root.AddComponent<Camera>();
                root.AddComponent<Cinemachine.CinemachineBrain>();
            });
            return camera;
        }

        /// <summary>The race markers' models: one set (the track's, RaceMarkerModelSet), its models blank.</summary>
        public const int MarkerModelSet = 8001;

        public static ScriptableObject RaceMarkerModelSetContainer() => Asset("Drasario.Racing.Markers.RaceMarkerModelSetContainer",
            ("_raceMarkerModelSetList", new object[] { Asset("Drasario.Racing.Markers.RaceMarkerModelSet", ("_uniqueId", MarkerModelSet)) }));

        /// <summary>The racing line's project settings: the route configuration (id 0, the main route is route tag
        /// 0) and the registration parameters (id 1) that the racing line management module reads, and the route tags.
        /// A car registers on the racing line within its track limits, from 3 m below its gates to 14 m above them
        /// (the bounds the game registers its checkpoints with).</summary>
        public static ScriptableObject RacingLineProjectSettings() => Asset("Drasario.RacingLineEditor.DOTS.RacingLineProjectSettings",
            ("_routeTags", TrackFrance.RouteTags),
            ("_settings", new object[]
            {
                New("Drasario.RacingLine.DOTS.RouteConfigurationSettings", ("_uniqueId", 0), ("_mainRouteTags", TrackFrance.MainRouteTags)),
                New("Drasario.RacingLine.DOTS.RegistrationSettings", ("_uniqueId", 1), ("_bottomOffset", -3f), ("_lateralBoundsFactor", 1f), ("_maxRegistrationHeight", 17f)),
            }));
    }
}
