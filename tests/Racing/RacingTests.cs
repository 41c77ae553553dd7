using Drasario.Common;
using Drasario.Player;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.CinemachineCamera;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using Drasario.Racing.RacingLine;
using Drasario.RacingLine;
using Drasario.RacingLine.DOTS;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Racing
{
    /// <summary>
    /// The racing part's own rules: a racing camera's pause, the roundabout checkpoint sequence, an actor's decals and
    /// build parameters, the start countdown's pause, a racer's progression step written and read back, and a track
    /// preview shown again.
    /// </summary>
    [Collection("Engine")]
    public class RacingTests
    {
        /// <summary>A racing camera that shows whether the pause manager has paused it.</summary>
        private sealed class PauseProbeCamera : CinemachineRacingCamera
        {
            public bool Paused => IsPaused;
        }

        // A racing camera running before its car is set (a racer's view given its car later): it stays registered with
        // the pause manager, so the race's pause stops its updates.
        [Fact]
        public void RacingCameraGivenItsCarLaterStillPausesWithTheGame()
        {
            Engine.Reset();
            var camera = new GameObject("RacingCamera").AddComponent<PauseProbeCamera>();
            Engine.RunFrame();
            var car = new GameObject("Car").AddComponent<VehicleActor>();
            try
            {
                camera.ChangeTargetVehicleActor(car);
                PauseManager.Instance.PauseGame();
                Assert.True(camera.Paused);
            }
            finally
            {
                PauseManager.Instance.ResumeGame();
                Object.DestroyImmediate(camera.gameObject);
                Object.DestroyImmediate(car.gameObject);
            }
        }

        /// <summary>A marker of the given kind on an inactive object, at the given spline time.</summary>
        private static T Marker<T>(float splineTime) where T : IRaceMarker
        {
            var gameObject = new GameObject(typeof(T).Name);
            gameObject.SetActive(false);
            T marker = gameObject.AddComponent<T>();
            marker.LoadTime(splineTime);
            return marker;
        }

        // A roundabout race whose start is at the end of the spline (time 1): the pivot is the last marker, and the
        // sequence goes out to it and back, one entry short of the start, which the next lap begins with.
        [Fact]
        public void RoundaboutSequenceWithTheStartAtTheSplinesEndGoesOutAndBack()
        {
            Engine.Reset();
            var settingsObject = new GameObject("RaceModeSettings");
            settingsObject.SetActive(false);
            RaceModeSettings settings = Drasario.Player.SceneFile.Set(settingsObject.AddComponent<RaceModeSettings>(),
                ("_routeMode", RouteMode.RoundaboutLoop));
            var chronoObject = new GameObject("RaceChrono");
            chronoObject.SetActive(false);
            RaceChrono chrono = chronoObject.AddComponent<RaceChrono>();
            chrono.RaceModeSettings = settings;
            RaceStart start = Marker<RaceStart>(1f);
            RaceCheckpoint first = Marker<RaceCheckpoint>(0.3f);
            RaceCheckpoint second = Marker<RaceCheckpoint>(0.6f);
            chrono.Markers.AddRange(new IRaceMarker[] { start, first, second });

            chrono.ComputeCheckpointSequence();

            Assert.Equal(new IRaceMarker[] { start, first, second, first }, chrono.CheckpointSequence);
        }

        [Fact]
        public void DecalChangeForANonBodyTargetLeavesTheRenderersAlone()
        {
            Engine.Reset();
            var root = new GameObject("Actor");
            var part = new GameObject("Part");
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshRenderer>();
            try
            {
                // Only the body (target 0) has a decal filter; another target changes nothing.
                Assert.Null(Record.Exception(() => VehicleActorCustomizationHelper.ChangeDecalTexture(root, 1, null)));
            }
            finally
            {
                Object.DestroyImmediate(root);
            }
        }

        [Fact]
        public void BuildParametersFromSaveDataCloneWithTheirName()
        {
            var parameters = new VehicleActorBuildParameters(null, null, "Perfshop Actor", new Vector3(1, 2, 3), Vector3.zero, false,
                null, null, IVehicleActorNetworkModule.NetworkInitializationParameters.INVALID, null);

            var clone = (VehicleActorBuildParameters)parameters.Clone();

            Assert.NotSame(parameters, clone);
            Assert.Null(clone.RacerData);
            Assert.Equal(parameters.Name, clone.Name);
            Assert.Equal(new Vector3(1, 2, 3), clone.SpawnPosition);
        }

        // The race start countdown, paused for longer than it lasts: on resume it goes on from where it stood
        // instead of ending at once.
        [Fact]
        public void PausedCountdownDoesNotRunOn()
        {
            Engine.Reset();
            var parameters = ScriptableObject.CreateInstance<RaceCountDownModuleParameters>();
            SceneFile.Set(parameters, ("_countDownDuration", 4f), ("_allowPause", false));
            var countDown = new RaceCountDownModule(null, parameters);
            countDown.StartCountDown();
            countDown.UpdateCountDown();

            countDown.Pause();
            for (int frame = 0; frame < 300; frame++)
            {
                Engine.RunFrame();
                Assert.False(countDown.UpdateCountDown());
            }
            countDown.Resume();
            Engine.RunFrame();

            Assert.False(countDown.UpdateCountDown());
        }

        // The racing line's mesh on Track France, its images 1 m long every 1.5 m: once the car has crossed two and a
        // half periods since the mesh began, the first image lies in the third slot, the two slots passed being reset.
        [Fact]
        public void RacingLineMeshTurnsItsImageSlotsAsTheCarDrives()
        {
            Engine.Reset();
            Engine.Build(TrackFrance.Build);
            Assert.True(RacingLineComponentHelpers.TryGetRacingLineContainerFromScene(false, out RacingLineDataContainer container));
            var racingLine = new Drasario.RacingLine.DOTS.RacingLine(container);
            var parameters = new RacingLineRegistrationParameters(new GateLinkEligibilityParameters(true, 50f, 50f, true, true, true, 1f, 17f, -3f), RouteEligibilityParameters.NULL);
            Assert.True(RacingLineRegistrationRequests.TryRegisterOnRacingLine(TrackFrance.Offset(0, 5f, 3f), racingLine, parameters, out var registration));
            var options = ScriptableObject.CreateInstance<RacingLineDrawOptions>();
            var settings = new RacingLineMeshDrawSettings(options);
            int images = settings.ImagesSettings.ImagesCount;
            var car = new Entity { Index = 1, Version = 1 };
            var cache = new NativeParallelHashMap<Entity, RacingLineDataCacheSystem.RacingLineUserData>(1, Allocator.Persistent);
            var job = new ComputeRacingLineMeshDataJob
            {
                DynamicsEntity = car, DataBuffer = cache, DrawSettings = settings, RacingLine = racingLine, TimeStep = 0.02f,
                InitialLength = 100f, PreviousFirstImageIndex = -1,
                RacingLineMeshTopologyData = new RacingLineMeshTopologyData(images * 2 + 1, 8),
                RacingLineMeshData = new RacingLineMeshData(new Vector3[images * 4], new Color[images * 4], images),
            };

            // The job starts from the drawing data that the frame before left.
            foreach (float crossed in new[] { 100f, 103.75f, 103.75f })
            {
                cache[car] = new RacingLineDataCacheSystem.RacingLineUserData(registration.RegisteredPosition, container.Id, registration.racingLineRegistrationData,
                    crossed, 0f, 0f, 0, false, false, 0f, CheckpointId.NULL_ID, CheckpointId.NULL_ID, RacingLineRouteStatus.NULL);
                job.Execute();
            }

            Assert.True(job.RacingLineMeshTopologyData.drawingData[0].IsSuccess);
            Assert.Equal(2, job.PreviousFirstImageIndex);
            job.RacingLineMeshTopologyData.Dispose();
            job.RacingLineMeshData.Dispose();
            cache.Dispose();
            settings.Dispose();
            RacingLineDataContainersManager.Instance.DisposeRacingLineDataContainer(container.Id);
        }

        // A racer's progression step written past the start line and the first checkpoint reads back with both
        // crossings.
        [Fact]
        public void RacerProgressionStepReadBackKeepsItsCrossings()
        {
            var step = new RacerProgressionStep();
            step.Initialize();
            step.CrossedStartingLine = true;
            step.CrossedFirstNonStartCheckpoint = true;
            Assert.True(Drasario.Serialization.BinaryEncoder.SerializeAll(256, ref step, "Step", out byte[] bytes));

            var read = new RacerProgressionStep();
            read.Initialize();
            Assert.True(Drasario.Serialization.BinaryDecoder.SerializeAll(bytes, ref read, "Step"));

            Assert.True(read.CrossedStartingLine);
            Assert.True(read.CrossedFirstNonStartCheckpoint);
        }

        // A track preview (TrackPreviewCameraModule's rig) shown again after another camera starts over at its first
        // dolly, as its look-at easing does, not at the dolly after the one it was left on.
        [Fact]
        public void TrackPreviewShownAgainStartsOverAtItsFirstDolly()
        {
            Engine.Reset();
            var rigObject = new GameObject("TrackPreviewCameraRig");
            rigObject.SetActive(false);
            var root = new GameObject("Dollies");
            root.transform.SetParent(rigObject.transform);
            var dollies = new System.Collections.Generic.List<Drasario.Racing.Camera.DollyCam>();
            for (int i = 0; i < 3; i++)
            {
                var dollyObject = new GameObject("Dolly" + i);
                dollyObject.transform.SetParent(root.transform);
                var path = dollyObject.AddComponent<Cinemachine.CinemachineSmoothPath>();
                path.m_Waypoints = new[] { new Cinemachine.CinemachineSmoothPath.Waypoint(), new Cinemachine.CinemachineSmoothPath.Waypoint { position = Vector3.forward * 10f } };
                var dolly = dollyObject.AddComponent<Drasario.Racing.Camera.DollyCam>();
                dolly.Setup(path, dollyObject.AddComponent<Cinemachine.CinemachineDollyCart>(), dollyObject.AddComponent<Cinemachine.CinemachineVirtualCamera>(), 1f);
                dollies.Add(dolly);
            }
            var rig = SceneFile.Set(rigObject.AddComponent<Drasario.Racing.Camera.TrackPreviewCameraRig>(), ("_dolliesRoot", root), ("_dollyCams", dollies));
            rigObject.SetActive(true);
            Engine.RunFrame();
            rig.EnableModule();
            Engine.RunFor(0.9f);
            Assert.True(dollies[1].gameObject.activeSelf);

            rig.DisableModule();
            rig.EnableModule();
            Assert.Equal(new[] { true, false, false }, dollies.ConvertAll(dolly => dolly.gameObject.activeSelf));
            Object.DestroyImmediate(rigObject);
        }
    }
}
