using System;
using Drasario.Player;
using Drasario.RacingLine;
using Drasario.RacingLine.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.RacingLine
{
    [Collection("Engine")]
    public class TrackRacingLineTests
    {
        // The race finds the racing line in the track's scene (GCU3RacingLineManagementModule) and sets the track's
        // checkpoints on it (IRacingLineManagementModule.SetCheckpointToRacingLine): a point's progress along the main
        // route grows gate after gate around the loop, and so does each checkpoint's distance from the start.
        [Fact]
        public void ProgressAlongTheTrackRacingLineGrowsAroundTheLoop()
        {
            Engine.Reset();
            string errors = "";
            Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Error || type == LogType.Exception) errors += message + "\n"; };
            Application.logMessageReceived += onLog;
            Engine.Build(TrackFrance.Build);
            Assert.True(RacingLineComponentHelpers.TryGetRacingLineContainerFromScene(false, out RacingLineDataContainer container));
            int[] checkpointGates = { 0, 12, 24, 36 };
            container.SetCheckpoints(Array.ConvertAll(checkpointGates, gate => new Checkpoint(TrackFrance.Gates[gate],
                new Plane(TrackFrance.Directions[gate], TrackFrance.Gates[gate]), gate == 0, false, false)));

            var racingLine = new Drasario.RacingLine.DOTS.RacingLine(container);
            Assert.True(racingLine.IsMainRouteLooping());
            Assert.InRange(racingLine.GetMainRouteLength(), 880f, 900f);
            var parameters = new RacingLineRegistrationParameters(new GateLinkEligibilityParameters(true, 50f, 50f, true, true, true, 1f, 17f, -3f), RouteEligibilityParameters.NULL);
            float previous = -1f;
            for (int gate = 0; gate < TrackFrance.Gates.Length; gate++)
            {
                Assert.True(RacingLineRegistrationRequests.TryRegisterOnRacingLine(TrackFrance.Offset(gate, 5f, 3f), racingLine, parameters, out var result));
                float progress = RacingLineHelpers.GetNormalizedDistance(result.racingLineRegistrationData, racingLine);
                Assert.True(progress > previous && progress < 1f, $"gate {gate}: {progress} after {previous}");
                previous = progress;
            }

            ref CheckpointsBlob checkpoints = ref container.CheckpointsBlobReference.Value;
            for (int i = 1; i < checkpointGates.Length; i++)
            {
                Assert.True(checkpoints.checkpointsDistanceToStartCheckpoint[i] > checkpoints.checkpointsDistanceToStartCheckpoint[i - 1]);
            }
            RacingLineDataContainersManager.Instance.DisposeRacingLineDataContainer(container.Id);
            Application.logMessageReceived -= onLog;
            Assert.Equal("", errors);
        }

        // The AI takes the next zone from the racing line's closest zone search (ComputeBrakingPointVelocityTargetSystem):
        // on the home straight, two gates short of the line, the next zone is the first corner, past the line.
        [Fact]
        public void ClosestZoneNearTheLapEndIsTheFirstCornerPastTheLine()
        {
            Engine.Reset();
            Engine.Build(TrackFrance.Build);
            Assert.True(RacingLineComponentHelpers.TryGetRacingLineContainerFromScene(false, out RacingLineDataContainer container));
            var racingLine = new Drasario.RacingLine.DOTS.RacingLine(container);
            var parameters = new RacingLineRegistrationParameters(new GateLinkEligibilityParameters(true, 50f, 50f, true, true, true, 1f, 17f, -3f), RouteEligibilityParameters.NULL);
            Assert.True(RacingLineRegistrationRequests.TryRegisterOnRacingLine(TrackFrance.Offset(TrackFrance.Gates.Length - 2, 0f, 0f), racingLine, parameters, out var result));
            using var world = new World("closest zone");
            var entityManager = world.EntityManager;
            Entity car = entityManager.CreateEntity();
            entityManager.AddComponent<Drasario.DOTS.ActivateTag>(car);
            entityManager.AddComponentData(car, new Drasario.RacingLine.DOTS.RacingLineContainer { racingLine = racingLine });
            entityManager.AddComponentData(car, new RacingLineRegistration { value = result.racingLineRegistrationData });
            entityManager.AddComponentData(car, new RacingLineRouteStatus { CurrentRouteId = racingLine.GetMainRouteId() });
            entityManager.AddComponentData(car, new ClosestZoneData());

            world.CreateSystem<RacingLineElementsUpdateSystem>().Update(world.Unmanaged);
            entityManager.CompleteAllTrackedJobs();

            ClosestZoneData zone = entityManager.GetComponentData<ClosestZoneData>(car);
            Assert.False(zone.isInZone);
            Assert.Equal((float3)TrackFrance.Gates[6], zone.zoneRawData.pathCurvePositionsData.curveStartPosition);
            RacingLineDataContainersManager.Instance.DisposeRacingLineDataContainer(container.Id);
        }

        // The AI's path takes the racing line's data points and zones by their link count from the
        // path's first link (PathRequests.AddDataPointFromRacingLine): on a loop of ten links, the
        // first link counts five from link five, and its start, half a link back, counts nine.
        [Fact]
        public void ShiftingALinkBehindTheOriginWrapsRoundTheLoop()
        {
            Assert.Equal(5, RacingLineRegistrationData.FIRST.ShiftByNodeAndRatio(5, 0f, 10).linkId.value);
            var halfBack = RacingLineRegistrationData.FIRST.ShiftByNodeAndRatio(0, 0.5f, 10);
            Assert.Equal(9, halfBack.linkId.value);
            Assert.Equal(0.5f, halfBack.longitudinalRegistration, 3);
        }

        // The racing line's data cache gives its clients (the live ranking, the racing line's mesh) each racer's
        // crossed distance, in metres: the traveled distance that the racing line's initialization sets (12 m past
        // the start), not the offset of its normalized distance.
        [Fact]
        public void DataCacheGivesTheTraveledDistanceAsCrossedDistance()
        {
            using var world = new World("racing line cache");
            var cacheSystem = world.GetOrCreateSystemManaged<RacingLineDataCacheSystem>();
            var entityManager = world.EntityManager;
            Entity car = entityManager.CreateEntity();
            entityManager.AddComponentData(car, new LocalToWorld { Value = float4x4.identity });
            entityManager.AddComponentData(car, new Drasario.RacingLine.DOTS.RacingLineContainer());
            entityManager.AddComponentData(car, new RacingLineRegistration { value = RacingLineRegistrationData.FIRST });
#pragma warning disable CS0618
            entityManager.AddComponentData(car, new RacingLineTraveledDistance { value = 12f });
#pragma warning restore CS0618
            entityManager.AddComponentData(car, new RacingLineNormalizedTraveledDistance { normalizedDistance = 0.25f, offset = 0.25f });
            entityManager.AddComponentData(car, new RacingLineLap());
            entityManager.AddComponentData(car, new RacingLineWrongWayStatus());
            entityManager.AddComponentData(car, new RacingLineLateralDeviation());
            entityManager.AddComponentData(car, new RacingLineRouteStatus());
            entityManager.AddComponentData(car, new CrossedCheckpoint());

            cacheSystem.Update();

            Assert.True(cacheSystem.TryGetMostRecentFrameRacingLineUserData(car, out var data));
            Assert.Equal(12f, data.crossedDistance);
            Assert.Equal(0.25f, data.normalizedDistance);
        }
    }
}
