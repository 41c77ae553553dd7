using System.Reflection;
using Drasario.DOTS;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Drasario.Tests.Vehicle
{
    public class VehicleDynamicsTests
    {
        static Entity CreateAssistedVehicle(EntityManager entityManager, NativeInputControllers player, NativeInputControllers ai,
            AssistanceInputControllersMixingComponentData mixing, AssistanceRatiosMultipliersComponentData multipliers)
        {
            Entity vehicle = entityManager.CreateEntity();
            entityManager.AddComponent<ActivateTag>(vehicle);
            entityManager.AddComponentData(vehicle, new CurrentInputControllerComponentData());
            entityManager.AddComponentData(vehicle, new PlayerInputControllerComponentData { inputControllerData = player });
            entityManager.AddComponentData(vehicle, new AiInputControllerComponentData { nativeInputControllers = ai });
            entityManager.AddComponentData(vehicle, mixing);
            entityManager.AddComponentData(vehicle, multipliers);
            entityManager.AddComponentData(vehicle, new ShouldBypassPlayerInputsComponentData { value = false });
            return vehicle;
        }

        // The vehicle's input job: each active car's current controls are the player's, blended
        // toward the AI's by the assistance ratios times their multipliers.
        [Fact]
        public void AssistedPlayerInputsAreBlendedTowardTheAiInputs()
        {
            using var world = new World("VehicleInputs");
            var player = new NativeInputControllers();
            player.Engine.PedalPosition = 0.2f;
            player.Braking.PedalPosition = 0.2f;
            player.Braking.HandbrakePosition = 1.0f;
            var ai = new NativeInputControllers();
            ai.Engine.PedalPosition = 1.0f;
            ai.Braking.PedalPosition = 0.6f;
            ai.Steering.Position = 1.0f;
            Entity vehicle = CreateAssistedVehicle(world.EntityManager, player, ai,
                new AssistanceInputControllersMixingComponentData(0.25f, 1.0f, 0.5f),
                new AssistanceRatiosMultipliersComponentData(1.0f, 0.5f, 1.0f));

            world.CreateSystem<UpdateInputControllersSystem>().Update(world.Unmanaged);

            NativeInputControllers current = world.EntityManager.GetComponentData<CurrentInputControllerComponentData>(vehicle).inputControllerData;
            Assert.Equal(0.4f, current.Engine.PedalPosition, 3);
            Assert.Equal(0.4f, current.Braking.PedalPosition, 3);
            Assert.Equal(1.0f, current.Braking.HandbrakePosition, 3);
            Assert.Equal(0.5f, current.Steering.Position, 3);
        }

        // Assistance may raise the player's braking but never lower it; once it owns braking
        // fully, the player's handbrake is dropped.
        [Fact]
        public void FullBrakingAssistanceKeepsHarderPlayerBrakingAndDropsTheHandbrake()
        {
            using var world = new World("VehicleBraking");
            var player = new NativeInputControllers();
            player.Braking.PedalPosition = 0.8f;
            player.Braking.HandbrakePosition = 1.0f;
            var ai = new NativeInputControllers();
            ai.Braking.PedalPosition = 0.3f;
            Entity vehicle = CreateAssistedVehicle(world.EntityManager, player, ai,
                new AssistanceInputControllersMixingComponentData(0.0f, 1.0f, 0.0f),
                new AssistanceRatiosMultipliersComponentData(1.0f, 1.0f, 1.0f));

            world.CreateSystem<UpdateInputControllersSystem>().Update(world.Unmanaged);

            NativeInputControllers current = world.EntityManager.GetComponentData<CurrentInputControllerComponentData>(vehicle).inputControllerData;
            Assert.Equal(0.8f, current.Braking.PedalPosition, 3);
            Assert.Equal(0.0f, current.Braking.HandbrakePosition, 3);
        }

        // A player whose throttle action is disabled gets no throttle from the assistance either:
        // the blend keeps the player's disabled flag, as it does for braking and steering.
        [Fact]
        public void DisabledPlayerThrottleStaysClosedUnderAssistance()
        {
            using var world = new World("VehicleThrottleDisabled");
            var player = new NativeInputControllers();
            player.Engine.PedalPosition = 0.5f;
            player.Engine.IsControlDisabled = true;
            var ai = new NativeInputControllers();
            ai.Engine.PedalPosition = 1.0f;
            Entity vehicle = CreateAssistedVehicle(world.EntityManager, player, ai,
                new AssistanceInputControllersMixingComponentData(0.5f, 0.0f, 0.0f),
                new AssistanceRatiosMultipliersComponentData(1.0f, 1.0f, 1.0f));

            world.CreateSystem<UpdateInputControllersSystem>().Update(world.Unmanaged);

            NativeInputControllers current = world.EntityManager.GetComponentData<CurrentInputControllerComponentData>(vehicle).inputControllerData;
            Assert.True(current.Engine.IsControlDisabled);
            Assert.Equal(0.0f, current.Engine.PedalPosition);
        }

        // A context fading in that is turned off half way fades out from the same ratio.
        [Fact]
        public void ContextReversedMidFadeKeepsItsRatioAndFadesOutToDisabled()
        {
            var context = new NativeContext(1.0f, 0.5f);
            Assert.True(ContextUpdateHelper.TrySetState(ref context, ContextState.Activation));
            ContextUpdateHelper.UpdateState(ref context, 0.5f);
            Assert.Equal(0.5f, context.GetRatio(), 3);

            Assert.True(ContextUpdateHelper.TryDeactivate(ref context));
            Assert.Equal(ContextState.Deactivation, context.State);
            Assert.Equal(0.5f, context.GetRatio(), 3);

            ContextUpdateHelper.UpdateState(ref context, 0.25f);
            Assert.Equal(ContextState.Disabled, context.State);
            Assert.Equal(0.0f, context.GetRatio());
            Assert.False(ContextUpdateHelper.TrySetState(ref context, ContextState.Deactivation));
        }

        // Speed marks are timed by interpolating between the two samples around the crossing, and
        // only on the first crossing from below.
        [Fact]
        public void AccelerationMarkIsInterpolatedOnceOnTheFirstCrossing()
        {
            var acceleration = new NativeTelemetryAccelerationData();
            acceleration.Clear();
            acceleration.AddNextMeasure(4.0f, 95.0f, 100.0f, 100.0f, 1200.0f);
            acceleration.AddNextMeasure(4.2f, 105.0f, 100.0f, 105.0f, 1200.0f);
            Assert.Equal(4.1f, acceleration.TimeTo100Kmph, 3);

            acceleration.AddNextMeasure(5.0f, 90.0f, 100.0f, 110.0f, 1200.0f);
            acceleration.AddNextMeasure(6.0f, 110.0f, 100.0f, 120.0f, 1200.0f);
            Assert.Equal(4.1f, acceleration.TimeTo100Kmph, 3);
            Assert.Equal(-1.0f, acceleration.TimeTo150Kmph);
        }

        // A car's collider takes the vehicle physics material of the dynamics manager: its friction and its restitution.
        [Fact]
        public void CarColliderTakesTheManagersFrictionAndRestitution()
        {
            UnityEngine.StandIn.Engine.Reset();
            var manager = Drasario.Player.SceneFile.Set(new UnityEngine.GameObject("VehicleDynamicsManager").AddComponent<VehicleDynamicsManager>(),
                ("_vehiclePhysicsMaterialFriction", 0.8f), ("_vehiclePhysicsMaterialRestitution", 0.1f));
            try
            {
                var collider = (Unity.Physics.PhysicsCollider)typeof(CarCollider).GetMethod("CreateColliderComponent", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(new CarCollider(null), new object[] { Entity.Null, new UnityEngine.Bounds(UnityEngine.Vector3.zero, new UnityEngine.Vector3(2f, 1.2f, 4.5f)), false, true, true, true });
                Unity.Physics.Material material = collider.Value.Value.GetMaterial(Unity.Physics.ColliderKey.Empty);
                Assert.Equal(0.8f, material.Friction);
                Assert.Equal(0.1f, material.Restitution);
                collider.Value.Dispose();
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(manager.gameObject);
            }
        }

        // A car 10 m behind another at 100 km/h sits in its wake and drafts; a car 10 m ahead does
        // not.
        [Fact]
        public void OnlyTheCarBehindDraftsInTheLeadersWake()
        {
            var wakeData = new AeroWakeData();
            wakeData.CreateNativeCurves();
            object wake = new AeroWakeComponentData(wakeData);
            typeof(AeroWakeComponentData).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(wake, new object[] { float3.zero, new float3(0f, 1f, 0f), new float3(0f, 0f, 1f), 100f });
            object nativeWake = typeof(AeroWakeComponentData).GetProperty("NativeAeroWake", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(wake);
            MethodInfo checkIsDrafting = typeof(NativeAeroWake).GetMethod("CheckIsDrafting", BindingFlags.Static | BindingFlags.NonPublic);

            Assert.True((bool)checkIsDrafting.Invoke(null, new object[] { new float3(0f, 0f, -10f), nativeWake, null }));
            Assert.False((bool)checkIsDrafting.Invoke(null, new object[] { new float3(0f, 0f, 10f), nativeWake, null }));
        }

        // The hand brake pulled fully moves its position toward the lever by a damped step: one
        // 1/60 s step with a damping coefficient of 5 goes less than a fifth of the way.
        [Fact]
        public void HandBrakePositionIsDampedOverAShortStep()
        {
            object data = new BrakingControlDataNative();
            typeof(BrakingControlDataNative).GetField("_handBrakeDampingCoefficient", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(data, 5f);
            object control = new BrakingControl { HandBrakePedalPosition = 1f };
            typeof(BrakingControl).GetField("_brakingControlDataNative", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(control, data);

            typeof(BrakingControl).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { 1f / 60f, 0f });

            Assert.InRange(((BrakingControl)control).HandBrakePosition, 0.01f, 0.2f);
        }

        // A car yawing steadily between two samples turns about the vertical axis only.
        [Fact]
        public void SteadyYawGivesAnAngularVelocityAboutTheVerticalAxis()
        {
            UnityEngine.Vector3 angularVelocity = Drasario.Vehicle.Motion.ComputeAngularVelocity(
                UnityEngine.Quaternion.Euler(0.0f, 10.0f, 0.0f), UnityEngine.Quaternion.Euler(0.0f, 20.0f, 0.0f), 0.5f);
            Assert.Equal(0.0f, angularVelocity.x, 3);
            Assert.Equal(20.0f * UnityEngine.Mathf.Deg2Rad, angularVelocity.y, 3);
            Assert.Equal(0.0f, angularVelocity.z, 3);
        }

        // A wheel in the air at rest has no slip direction: a zero vector, not NaN.
        [Fact]
        public void WheelInTheAirAtRestHasNoSlipDirection()
        {
            var contactPatch = new Drasario.Vehicle.NativeContactPatch();
            contactPatch.ComputePsiFunction(1.0f, 1.0f, 1.0f, 1.0f, true, out _, out Unity.Mathematics.float2 cosSinPhysicalSlipAngle);
            Assert.Equal(0.0f, cosSinPhysicalSlipAngle.x);
            Assert.Equal(0.0f, cosSinPhysicalSlipAngle.y);
        }

        // A car spinning at 1 rad/s about its vertical axis, hit 2 m to its side, meets the
        // contact at 2 m/s (7.2 km/h) along the normal, however still its centre is.
        [Fact]
        public void CollisionSpeedIsTakenAtTheContactPoint()
        {
            object car = new NativeVehicleDynamics { AngularVelocity = new float3(0f, 1f, 0f) };
            typeof(NativeVehicleDynamics).GetMethod("SetLocalToWorld", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(car, new object[] { float4x4.identity });
            object collision = new Drasario.Physics.DOTS.StatefulCollisionEvent(Entity.Null, Entity.Null, 0, 1, default, default, new float3(0f, 0f, 1f));
            typeof(Drasario.Physics.DOTS.StatefulCollisionEvent).GetField("CollisionDetails", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(collision, new Drasario.Physics.DOTS.StatefulCollisionEvent.Details(1, 10f, new float3(2f, 0f, 0f)));

            CollisionEventArgsHelper.FillFromStatefulCollisionEvent((Drasario.Physics.DOTS.StatefulCollisionEvent)collision, (NativeVehicleDynamics)car,
                default, default, out Drasario.Physics.Dynamics.CollisionEventArgs args);

            Assert.Equal(7.2f, args.NormalVelocityInKmph, 3);
        }

        // The rewind overlay's debug recording started while the car is still replayed (Record)
        // drives it in the handler's write mode, Input, and not in Record.
        [Fact]
        public void DebugRecordingStartedDuringAReplayDrivesTheCarInItsWriteMode()
        {
            var dynamics = new UnityEngine.GameObject("Car").AddComponent<CarDynamics>();
            dynamics.SetControlMode(ControlMode.Record);
            var handler = new Drasario.Vehicle.Record.DebugFrameDynamicsStepRecordHandler<Drasario.Common.Record.StepCircularList<Drasario.Vehicle.Record.CarDebugFrameDynamicsStep>>(
                dynamics, ControlMode.Input, true, 4);

            handler.Run();

            Assert.Equal(ControlMode.Input, dynamics.ControlMode);
        }

        // A stored motion measure read back keeps the steering position stored between its
        // velocity and its distance.
        [Fact]
        public void ReadMotionMeasureKeepsItsSteeringPosition()
        {
            var writer = new Drasario.Serialization.SerializationWriter(64);
            foreach (float value in new[] { 1f, 0f, 0f, -8f, 20f, 12f, 0.4f, 30f })
            {
                writer.Write(value);
            }
            var measure = new LinearMotionMeasure();

            measure.Deserialize(new Drasario.Serialization.SerializationReader(writer.ToArray()));

            Assert.Equal(0.4f, measure.SteeringPosition);
            Assert.Equal(30f, measure.Distance);
        }
    }
}
