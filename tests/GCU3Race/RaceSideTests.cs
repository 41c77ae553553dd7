/*
 * Regression tests for race-side code: the radio catalog's lookup by country, the grazing
 * context's states and its trigger system, the orbital camera's stick angle, the AR overlay, the
 * drive rating HUD and tier cap, AI follow speed, teleporting onto a parent, and opponent
 * overtaking across chunks. Each test builds only the state its subject reads. Private members are
 * set through reflection or `SceneFile.Set`, and ECS data lives in a fresh `World` holding only
 * the components a system needs. It then runs one update or a few frames and asserts. ECS tests
 * call `CompleteAllTrackedJobs` after updating a system so its scheduled jobs have finished before
 * components are read back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.GCU3.Ai;
using Drasario.GCU3.Ai.DOTS;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Dynamics;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.UI.DriveRating;
using Drasario.Vehicle.DOTS;
using Drasario.Tests.AiDOTS;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3Race
{
    public class RaceSideTests
    {
        /// <summary>
        /// Builds one entry of the catalog's private nested `CountryRadioList` type and appends it
        /// to the configuration's private `_radioListByCountry`. Calls append in order, so the
        /// first call's radios come first in any flattened result.
        /// </summary>
        private static void AddCountryRadios(RadioCatalogConfiguration configuration, int country, params int[] radios)
        {
            var entryType = typeof(RadioCatalogConfiguration).GetNestedType("CountryRadioList", BindingFlags.NonPublic);
            // Passing `true` lets `Activator` use a non-public parameterless constructor.
            object entry = System.Activator.CreateInstance(entryType, true);
            entryType.GetField("CountryUniqueId").SetValue(entry, (UniqueId)country);
            // The entry's own radio list is filled in place rather than replaced, so the
            // constructor must already have created it.
            var radioIds = (List<UniqueId>)entryType.GetField("RadioUniqueIds").GetValue(entry);
            foreach (int radio in radios)
            {
                radioIds.Add((UniqueId)radio);
            }

            // Cast to the non-generic `IList` because the element type is private and can't be
            // named here.
            var list = (IList)typeof(RadioCatalogConfiguration).GetField("_radioListByCountry", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(configuration);
            list.Add(entry);
        }

        [Fact]
        public void RadioConfigurationGivesTheRadiosOfTheRaceCountry()
        {
            var configuration = new RadioCatalogConfiguration();
            // Country 10 gets radios 1 and 2, and country 20 gets radio 3.
            AddCountryRadios(configuration, 10, 1, 2);
            AddCountryRadios(configuration, 20, 3);

            Assert.True(configuration.TryRetrieveCountryRadios((UniqueId)20, out List<UniqueId> countryRadios));
            Assert.Equal(new[] { (UniqueId)3 }, countryRadios);
            // Country 30 has no entry, so the lookup fails and leaves its out list null.
            Assert.False(configuration.TryRetrieveCountryRadios((UniqueId)30, out List<UniqueId> none));
            Assert.Null(none);

            // All radios come back flattened in entry order: 1, 2, then 3.
            Assert.True(configuration.TryRetrieveAllRadios(out List<UniqueId> allRadios));
            Assert.Equal(new[] { (UniqueId)1, (UniqueId)2, (UniqueId)3 }, allRadios);
        }

        [Fact]
        public void GrazingContextActivatesInsideAZoneAndDeactivatesOnCollisionWithItsOwner()
        {
            // Both timings are 0.1 s, and the test steps time by 0.02 s.
            var grazing = new NativeGrazingContext { NativeContext = new NativeContext(0.1f, 0.1f) };

            grazing.IsTheVehicleInsideAGrazingZone = true;
            grazing.NumberOfGrazedVehicles = 1;
            // One update inside a zone with one grazed vehicle moves the context from rest to
            // `Activation`.
            grazing.Update(0.02f);
            Assert.Equal(ContextState.Activation, grazing.NativeContext.State);

            // Ten more steps (0.2 s of staying inside) take it on to `Activated`.
            for (int i = 0; i < 10; i++)
            {
                grazing.IsTheVehicleInsideAGrazingZone = true;
                grazing.Update(0.02f);
            }
            Assert.Equal(ContextState.Activated, grazing.NativeContext.State);

            grazing.IsTheVehicleInsideAGrazingZone = true;
            // Touching the zone's parent while still inside moves the context to `Deactivation`
            // and clears the grazed-vehicle count to 0.
            grazing.IsTheVehicleCollidingTheParentOfGrazingZone = true;
            grazing.Update(0.02f);
            Assert.Equal(ContextState.Deactivation, grazing.NativeContext.State);
            Assert.Equal(0, grazing.NumberOfGrazedVehicles);
        }

        [Fact]
        public void CrossedGrazingZoneFlagClearsAfterItsTimer()
        {
            var grazing = new NativeGrazingContext { NativeContext = new NativeContext(0.1f, 0.1f) };
            grazing.IsGrazingCrossedZone = true;

            // Five steps are 0.1 s, not yet enough to clear the crossed-zone flag.
            for (int i = 0; i < 5; i++)
            {
                grazing.Update(0.02f);
            }
            Assert.True(grazing.IsGrazingCrossedZone);

            // Eight more steps bring the total to 0.26 s, by which point the flag must have
            // cleared.
            for (int i = 0; i < 8; i++)
            {
                grazing.Update(0.02f);
            }
            Assert.False(grazing.IsGrazingCrossedZone);
        }

        // A traffic car's grazing zone entered on the same frame by a car being put back on the track and by a car passing
        // it: the passing car's entry is counted all the same (one car grazed, inside a zone).
        [Fact]
        public void GrazingZoneCountsACarEnteringBesideOneBeingPutBackOnTheTrack()
        {
            // A private world keeps these entities away from other tests; `using` disposes it and
            // its systems.
            using var world = new World("Grazing");
            EntityManager em = world.EntityManager;
            // The traffic car is a bare entity; it serves only as the zone's carried-collider
            // parent.
            Entity trafficCar = em.CreateEntity();
            // Each car is 5 m behind the zone at the origin, moving at 20 m/s along +z. It has its
            // own grazing context, an empty collision event buffer, and a back-on-track context in
            // the given state.
            Entity Car(ContextState backOnTrack)
            {
                Entity car = em.CreateEntity();
                em.AddComponentData(car, new GrazingContextComponentData());
                em.AddComponentData(car, new BackOnTrackExecutionContextComponentData { NativeBackOnTrackExecutionContext = new NativeBackOnTrackExecutionContext { NativeContext = new NativeContext { State = backOnTrack } } });
                em.AddComponentData(car, new Unity.Physics.PhysicsVelocity { Linear = new float3(0f, 0f, 20f) });
                em.AddComponentData(car, Unity.Transforms.LocalTransform.FromPositionRotationScale(new float3(0f, 0f, -5f), quaternion.identity, 1f));
                em.AddBuffer<Drasario.Physics.DOTS.StatefulCollisionEvent>(car);
                return car;
            }
            // `Activated` back-on-track marks the car being put back on the track; `Disabled`
            // marks the ordinary passing car.
            Entity resetCar = Car(ContextState.Activated), passingCar = Car(ContextState.Disabled);

            Entity zone = em.CreateEntity();
            em.AddComponent<ActivateTag>(zone);
            em.AddComponent<GrazingTriggerTag>(zone);
            em.AddComponentData(zone, new Drasario.Physics.Dynamics.CarryColliderComponentData { ParentEntity = trafficCar, RotationOffset = quaternion.identity });
            em.AddComponentData(zone, new Unity.Physics.PhysicsVelocity());
            em.AddComponentData(zone, Unity.Transforms.LocalTransform.FromPositionRotationScale(float3.zero, quaternion.identity, 1f));
            var events = em.AddBuffer<Drasario.Physics.DOTS.StatefulTriggerEvent>(zone);
            // Both trigger events sit in the zone's one buffer, with the reset car's listed before
            // the passing car's.
            events.Add(new Drasario.Physics.DOTS.StatefulTriggerEvent(zone, resetCar, 0, 1));
            events.Add(new Drasario.Physics.DOTS.StatefulTriggerEvent(zone, passingCar, 0, 2));

            // A single update of the trigger system handles both events in the same frame.
            world.CreateSystem<Drasario.GCU3.Dynamics.System.GrazingContextTriggerSystem>().Update(world.Unmanaged);
            em.CompleteAllTrackedJobs();

            NativeGrazingContext passing = em.GetComponentData<GrazingContextComponentData>(passingCar).NativeGrazingContext;
            Assert.True(passing.IsTheVehicleInsideAGrazingZone);
            Assert.Equal(1, passing.NumberOfGrazedVehicles);
        }

        // The orbital racing camera's stick pushed straight right (no vertical part) puts the camera on the same side as the
        // stick pushed right and a hair up: the angle does not jump to the other side of the car.
        [Fact]
        public void OrbitalCameraStickStraightSidewaysKeepsTheSideOfTheNearbyAngles()
        {
            // Clears engine state so GameObjects from earlier tests don't carry over.
            Engine.Reset();
            var module = new GameObject("OrbitalCamera").AddComponent<Drasario.GCU3.Camera.OrbitalRacingCameraModule>();
            // `ComputeAngle` is private, so it is reached by reflection. The second argument is
            // passed as `false` in both calls.
            MethodInfo computeAngle = typeof(Drasario.GCU3.Camera.OrbitalRacingCameraModule).GetMethod("ComputeAngle", BindingFlags.Instance | BindingFlags.NonPublic);
            float Angle(Vector2 stick) => (float)computeAngle.Invoke(module, new object[] { stick, false });

            // A stick at (1, 0.001) and one at (1, 0) must give angles within 0.1 of each other. A
            // flip to the car's other side would differ by far more than that.
            Assert.Equal(Angle(new Vector2(1f, 0.001f)), Angle(new Vector2(1f, 0f)), 0.1f);
        }

        // A marker of the race's AR overlay destroyed while the overlay still lists it: the overlay's next frames leave
        // it out, with no exception logged.
        [Fact]
        public void AROverlayLeavesOutADestroyedMarker()
        {
            Engine.Reset();
            var exceptions = new List<string>();
            // Only `Exception`-type log messages are collected; errors and warnings don't fail the
            // test.
            Application.LogCallback onLog = (condition, stackTrace, type) => { if (type == LogType.Exception) exceptions.Add(condition); };
            Application.logMessageReceived += onLog;
            var overlay = new GameObject("Overlay", typeof(RectTransform)).AddComponent<Drasario.Game.UI.ARSystem.AROverlay>();
            overlay.SetCamera(new GameObject("Camera").AddComponent<Camera>());
            overlay.SetAutoUpdateMode(Drasario.Game.UI.ARSystem.AROverlay.UpdateMode.LateUpdate);
            Transform target = new GameObject("Opponent").transform;
            // Two markers share one target and group, and only the second is destroyed. The
            // overlay therefore still holds a live element beside the dead one.
            overlay.AddARElement(new GameObject("Marker", typeof(RectTransform)).GetComponent<RectTransform>(), target, "Opponents");
            var marker = overlay.AddARElement(new GameObject("Marker", typeof(RectTransform)).GetComponent<RectTransform>(), target, "Opponents");
            // One frame runs with both markers alive, so the overlay has processed them before
            // either is gone.
            Engine.RunFrame();
            // Unity's `Destroy` takes effect at the end of the frame. The two frames that follow
            // therefore run the overlay's `LateUpdate` at least once with the marker already
            // destroyed.
            Object.Destroy(marker.gameObject);
            Engine.RunFrames(2);
            // The handler is removed before asserting, so it doesn't keep collecting messages from
            // later tests.
            Application.logMessageReceived -= onLog;

            Assert.Empty(exceptions);
        }

        // A race restarted whose car has no drive rating (no rating module: a classic race): the HUD's drive rating
        // multiplier and notifier, disabled at their initialization, reset on the restart with no exception.
        [Fact]
        public void DriveRatingHudWithoutRatingModuleResetsOnTheRaceRestart()
        {
            var car = new GameObject("Car").AddComponent<Drasario.Racing.Actor.VehicleActor.VehicleActor>();
            // Only a race module is attached; the car never gets a drive rating module.
            var race = new Drasario.Racing.Actor.VehicleActor.VehicleActorRaceModule(car, false);
            car.OnBeforeModulesCreated();
            car.RaceModule = race;
            // The racer is built with index 0 and a null third argument, and the view wraps it.
            var view = new Drasario.Racing.Racer.RacerView(new Drasario.Racing.Racer.Racer(0, car, null));
            // The positive fill image is kept in a variable so its fill can be checked after the
            // restart.
            var positive = Ui<UnityEngine.UI.Image>();
            // Every serialized field the gauge and notifier use is given an object. Nested
            // components are built the same way through `Ui`.
            var gauge = Ui<DriveRatingMultiplierUI>(("_positiveFillImage", positive), ("_negativeFillImage", Ui<UnityEngine.UI.Image>()),
                ("_positiveColorGradient", new Gradient()), ("_negativeColorGradient", new Gradient()), ("_multiplierText", Ui<TMPro.TextMeshProUGUI>()));
            var notifier = Ui<DriveRatingNotifierUI>(
                ("_mainNotification", Ui<DriveRatingNotificationUI>(("_director", Ui<UnityEngine.Playables.PlayableDirector>()), ("_pointsText", Ui<TMPro.TextMeshProUGUI>()))),
                ("_tiers", Ui<DriveRatingTiersUI>(("_shineSoundEmitter", Ui<FMODUnity.StudioEventEmitter>()), ("_canvasGroup", Ui<CanvasGroup>()))));
            gauge.Initialize(view);
            notifier.Initialize(view);
            // The fill is set to 0.5 after initialization, so only the restart can bring it back
            // to 0.
            positive.fillAmount = 0.5f;

            // Restarting goes through the race module, which has to reach both HUD parts without a
            // rating module behind them.
            race.OnRaceRestarted();

            // Both HUD parts must still be inactive after the restart.
            Assert.False(gauge.gameObject.activeSelf || notifier.gameObject.activeSelf);
            Assert.Equal(0f, positive.fillAmount);
        }

        /// <summary>A component on a new object, with its serialized fields set.</summary>
        private static T Ui<T>(params (string field, object value)[] fields) where T : Component =>
            Drasario.Player.SceneFile.Set(new GameObject(typeof(T).Name).AddComponent<T>(), fields);

        // A car whose drive rating reached the cap of its tiers (x1 for 100 points, then x2 for 200, none infinite): the
        // points are clamped at 300, where the reward screen's and the HUD's multiplier is the last tier's, x2.
        [Fact]
        public void DriveRatingAtTheCapOfItsFiniteTiersGivesTheLastTiersMultiplier()
        {
            var actor = new GameObject("Car").AddComponent<Drasario.Racing.Actor.VehicleActor.VehicleActor>();
            actor.OnBeforeModulesCreated();
            var module = new DriveRatingActorModule(actor);
            var tiers = new List<DriveRatingTier>();
            // Each tuple becomes one tier, in list order. The ranges 100 + 200 give a total of 300
            // points, the cap.
            foreach ((float multiplier, float range) in new[] { (1f, 100f), (2f, 200f) })
                tiers.Add(Drasario.Player.SceneFile.Set(new DriveRatingTier(), ("_multiplier", multiplier), ("_pointsRange", range)));
            // `_currentPoints` is set straight to 300, exactly the cap, without going through any
            // scoring path.
            Drasario.Player.SceneFile.Set(module, ("_tiers", tiers), ("_currentPoints", 300f));

            Assert.Equal(2f, module.DriveRatingMultiplier);
            // `ComputeMultiplier` at 300 must agree with the module's `DriveRatingMultiplier`
            // property: both give x2.
            Assert.Equal(2f, module.ComputeMultiplier(300f));
        }

        // An AI closing on a target (time to collision 1 s) with one free gap of 16 cells beside it, wider than its
        // padded half width (3 cells): the gap is kept, so the AI does not hold the target's speed.
        [Fact]
        public void FollowSpeedKeepsAWideFreeGapAndDoesNotFollow()
        {
            using var world = new World("FollowSpeed");
            EntityManager em = world.EntityManager;
            // The fixed time step is a singleton the system reads; 0.02 s matches the other tests.
            em.AddComponentData(em.CreateEntity(), new FixedDeltaTimeComponentData { DeltaTime = 0.02f });
            Entity dynamics = em.CreateEntity();
            em.AddComponentData(dynamics, new VehicleDynamicsInfosComponentData());
            Entity heatmap = em.CreateEntity();
            // A heatmap of resolution 20 over a 10 m wide track, centred on index 10. The blob is
            // built by the `AiFsmTests` helper.
            em.AddComponentData(heatmap, new HeatmapIdentity { heatmapSettingsBlobReference = AiFsmTests.Blob(new AiHeatmapSettingsBlob { heatmapResolution = 20 }) });
            em.AddComponentData(heatmap, new HeatMapData { mapTrackData = new MapTrackData { width = 10f }, heatMapOwnerLocationData = new HeatMapOwnerLocationData { centerIndex = 10 } });

            Entity ai = em.CreateEntity();
            em.AddComponent<ActivateTag>(ai);
            em.AddComponentData(ai, new AiFollowSpeedComponentData(false));
            em.AddComponentData(ai, new AiMotion { longitudinalVelocity = 30f });
            // The bound is 2 m wide, a half width of 1 m. Adding the 0.25 m lateral safety
            // distance gives 1.25 m.
            em.AddComponentData(ai, new AiBound { value = new Unity.Physics.Aabb { Min = new float3(-1f, 0f, -2f), Max = new float3(1f, 1f, 2f) } });
            em.AddComponentData(ai, new SafetyDistance { lateralDistance = 0.25f });
            em.AddComponentData(ai, new MotionDataContainer());
            em.AddComponentData(ai, new AiSteeringPosition());
            em.AddComponentData(ai, new MaxPathLateralDeviationChangeSpeed { value = 4f });
            // The same heatmap entity serves as both the first and the second heatmap.
            em.AddComponentData(ai, new AiBehaviourHeatmapEntities { firstHeatmapEntity = heatmap, secondHeatmapEntity = heatmap });
            em.AddComponentData(ai, new AiBehaviourDynamicsEntity { value = dynamics });
            // `minSafeTtc` is 2 s, and the target's time to collision is 1 s. That is below it, so
            // the target counts as one being closed on.
            em.AddComponentData(ai, new OvertakingSettingsBlobContainer { blobReference = AiFsmTests.Blob(new AiOvertakingSettingsBlob { minSafeTtc = 2f }) });
            em.AddComponentData(ai, new DrivingSettingsBlobContainer { blobReference = AiFsmTests.Blob(new DrivingSettingsBlob()) });
            em.AddBuffer<OvertakingCandidateData>(ai);
            // This target is eligible for follow speed at 20 m/s. The test checks that this speed
            // is not adopted.
            em.AddBuffer<OvertakingTargetData>(ai).Add(new OvertakingTargetData { isEligibleForFollowSpeed = true, timeToCollision = 1f, noseToTail = 5f, followSpeed = 20f });
            // Indices 2 to 17 inclusive make the 16-cell free gap.
            em.AddBuffer<OvertakingRouteRange>(ai).Add(new OvertakingRouteRange { indexRange = new HeatmapIndexRange { startIndex = 2, endIndex = 17 } });

            world.CreateSystem<ComputeFollowSpeedVelocitySystem>().Update(world.Unmanaged);
            em.CompleteAllTrackedJobs();

            // The route range is still present, so the gap was not dropped as too narrow.
            Assert.Equal(1, em.GetBuffer<OvertakingRouteRange>(ai).Length);
            Assert.False(em.GetComponentData<AiFollowSpeedComponentData>(ai).useFollowSpeed);
        }

        // A car teleported onto another car (a carrier's deck): the request names the carrier's dynamics entity, and the
        // target kept for it is the local target placed in the carrier's frame, not in the teleported car's.
        [Fact]
        public void TeleportAtParentResolvesTheTargetAgainstTheParent()
        {
            // The carrier is at (10, 0, 0) with identity rotation. The local offset (0, 1, 2)
            // therefore lands at (10, 1, 2) in the world.
            TeleportOntoCarrier(Vector3.zero, (em, car, carrier, teleport) =>
            {
                Assert.Equal(carrier.EntityECS, em.GetComponentData<Drasario.Physics.Dynamics.TeleportDynamicsParentComponentData>(car.EntityECS).ParentEntity);
                Assert.Equal(new Vector3(10f, 1f, 2f), teleport.TargetPosition);
            });
        }

        // The same teleport onto a carrier turning at 1 rad/s about Y: the target's velocity is that of the carrier's point
        // 2 m ahead of its centre, (2, 0, 0) m/s, whatever the carrier's distance from the world's origin.
        [Fact]
        public void TeleportAtParentGivesTheVelocityOfTheParentsPointAtTheTarget()
        {
            // With ω = (0, 1, 0) and the offset from the carrier's centre r = (0, 1, 2), ω × r =
            // (2, 0, 0). Using the world position (10, 1, 2) instead would give (2, 0, -10).
            TeleportOntoCarrier(Vector3.up, (em, car, carrier, teleport) => Assert.Equal(new Vector3(2f, 0f, 0f), teleport.TargetVelocity));
        }

        /// <summary>A still car teleported 1 m above and 2 m ahead of a carrier at (10, 0, 0) turning at the given rate.</summary>
        private static void TeleportOntoCarrier(Vector3 carrierAngularVelocity, System.Action<EntityManager, DynamicsCar, DynamicsCar, Drasario.GCU3.Actor.TeleportDynamicsActorModule> check)
        {
            Engine.Reset();
            // Creates and registers a default world for the module to use. The `finally` block
            // disposes it and clears `DefaultGameObjectInjectionWorld`, so later tests never see a
            // disposed world.
            World world = DefaultWorldInitialization.Initialize("Teleport at parent");
            try
            {
                new GameObject("DOTS").AddComponent<CommonDOTSManager>();
                EntityManager em = world.EntityManager;
                var car = new GameObject("Car").AddComponent<DynamicsCar>();
                // Each actor gets its own empty entity. The car's entity is where the teleport
                // writes its parent component.
                car.EntityECS = em.CreateEntity();
                var carrier = new GameObject("Carrier").AddComponent<DynamicsCar>();
                carrier.EntityECS = em.CreateEntity();
                carrier.AngularVelocity = carrierAngularVelocity;
                carrier.transform.position = new Vector3(10f, 0f, 0f);
                var teleport = new Drasario.GCU3.Actor.TeleportDynamicsActorModule(car);
                teleport.OnModuleAttached();

                // Teleports the car to 1 m up and 2 m ahead in the carrier's frame, with no extra
                // rotation.
                teleport.TeleportDynamicsAtParent(carrier, new Vector3(0f, 1f, 2f), Quaternion.identity);

                // Checks run inside the `try`, while the world still exists.
                check(em, car, carrier, teleport);
            }
            finally
            {
                world.Dispose();
                World.DefaultGameObjectInjectionWorld = null;
            }
        }

        /// <summary>An actor with a dynamics entity of its own, moving only at the angular velocity given.</summary>
        private sealed class DynamicsCar : Drasario.Game.Actor.IActor, Drasario.Racing.Actor.IDynamicsAccessor
        {
            /// <summary>
            /// Every pedal, steering and linear-velocity value is zero and the parts module is
            /// null. Only `AngularVelocity` can feed the teleport's velocity.
            /// </summary>
            public bool HasDynamics => true;
            public Drasario.Game.Actor.IActor Actor => this;
            public Entity EntityECS { get; set; }
            /// <summary>
            /// Subscriptions are dropped, so `InitializationCompleted` never fires.
            /// </summary>
            public event System.Action InitializationCompleted { add { } remove { } }
            public float GetBrakingPedalPosition() => 0f;
            public float GetSteeringControlPosition() => 0f;
            public float GetLongitudinalVelocityInKmph() => 0f;
            public Drasario.Racing.Actor.VehicleActor.VehicleActorPartsModule GetVehicleActorPartsModule() => null;
            public Vector3 GetVelocity() => Vector3.zero;
            public Vector3 AngularVelocity { get; set; }
            public Vector3 GetAngularVelocity() => AngularVelocity;
        }

        // An opponent whose target data spans two chunks (a traffic target, which blocks it, and an opponent target,
        // which does not): the blocking target is chosen among both, so the opponent follows it.
        [Fact]
        public void OpponentFollowsABlockingTargetWhoseDataIsInAnotherChunkThanItsOtherTargets()
        {
            using var world = new World("OpponentOvertaking");
            EntityManager em = world.EntityManager;
            var owner = new AiOpponentDataOwnerId { value = new AiBehaviourId(1) };
            // The two targets share one owner value but have different archetypes (`TrafficAiTag`
            // vs `OpponentAiTag`). That places their data in two chunks.
            Entity blocking = em.CreateEntity(typeof(ActivateTag), typeof(TrafficAiTag), typeof(AiOpponentDataTargetId));
            // The blocking target is eligible. Its 1 s time to collision is under the 2 s minimum,
            // and it lies 10 m along the path, inside the 0–50 m candidate range.
            em.AddComponentData(blocking, new AiOpponentAvoidanceData { isEligibleForFollowSpeed = true, vehicleHalfWidth = 1f, pathRelativeDistance = 10f, noseToTail = 5f, timeToCollision = 1f, followSpeed = 20f });
            em.AddSharedComponent(blocking, owner);
            Entity other = em.CreateEntity(typeof(ActivateTag), typeof(OpponentAiTag), typeof(AiOpponentDataTargetId));
            // The other target is 20 m along the path, also in range, but not eligible for follow
            // speed.
            em.AddComponentData(other, new AiOpponentAvoidanceData { pathRelativeDistance = 20f });
            em.AddSharedComponent(other, owner);
            // The shared component index is read from the first chunk. Both chunks hold the same
            // owner value, so they share this index.
            int ownerIndex = em.CreateEntityQuery(typeof(AiOpponentDataOwnerId)).ToArchetypeChunkArray(Unity.Collections.Allocator.Temp)[0]
                .GetSharedComponentIndex(em.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>());

            var builder = new BlobBuilder(Unity.Collections.Allocator.Temp);
            ref NativeMotionDataBlob motion = ref builder.ConstructRoot<NativeMotionDataBlob>();
            // Two motion entries, with the second velocity set to 100; the rest stay at their
            // defaults.
            builder.Allocate(ref motion.motionDataVelocities, 2)[1] = 100f;
            builder.Allocate(ref motion.motionDatas, 2);
            var motionData = new NativeMotionData();
            motionData.SetMotionDataBlobAssetRef(builder.CreateBlobAssetReference<NativeMotionDataBlob>(Unity.Collections.Allocator.Persistent));

            // The AI's remaining components are created at their default values from the
            // archetype.
            Entity ai = em.CreateEntity(typeof(OpponentAiTag), typeof(AiBound), typeof(AiMotion), typeof(AiBehaviourHeatmapEntities), typeof(SafetyDistance), typeof(AiSteeringPosition));
            em.AddComponentData(ai, new AvoidOpponents { enabled = true });
            em.AddComponentData(ai, new AiFollowSpeedComponentData(false));
            em.AddComponentData(ai, new MotionDataContainer { globalLevelMotionData = motionData });
            em.AddComponentData(ai, new OvertakingSettingsBlobContainer { blobReference = AiFsmTests.Blob(new AiOvertakingSettingsBlob { minSafeTtc = 2f, candidatesPathDistanceRange = new float2(0f, 50f) }) });
            em.AddComponentData(ai, new DrivingSettingsBlobContainer { blobReference = AiFsmTests.Blob(new DrivingSettingsBlob()) });
            // The management entity maps the behaviour id to the AI entity, and the shared index
            // to the owner id. This lets the system go from a chunk of target data to the AI that
            // owns it.
            Entity management = em.CreateEntity(typeof(AiManagementTag));
            em.AddBuffer<AiBehaviourIdToMainEntity>(management).Add(new AiBehaviourIdToMainEntity { AiBehaviourId = owner.value, AiMainEntity = ai });
            em.AddBuffer<OpponentDataOwnerIndexToId>(management).Add(new OpponentDataOwnerIndexToId { SharedComponentIndex = ownerIndex, OwnerId = owner });

            world.CreateSystem<OpponentAiOvertakingSystem>().Update(world.Unmanaged);
            em.CompleteAllTrackedJobs();

            Assert.True(em.GetComponentData<AiFollowSpeedComponentData>(ai).useFollowSpeed);
            // The follow speed of 20 comes from the blocking traffic target, not from the other
            // target.
            Assert.Equal(20f, em.GetComponentData<AiFollowSpeedComponentData>(ai).followSpeedTargetVelocity);
        }
    }
}
