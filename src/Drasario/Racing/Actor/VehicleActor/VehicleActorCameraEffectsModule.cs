using System;
using Unity.Physics;
using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;

using Drasario.Physics.Dynamics;
using Dynamics = Drasario.Vehicle.Dynamics;
using Drasario.Vehicle;
using Drasario.DOTS;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Produces camera-shake data for the vehicle: a turbulence factor from nearby side obstacles,
    /// plus collision, surface and drift state.
    /// </summary>
    public class VehicleActorCameraEffectsModule : IVehicleActorCameraEffectsModule
    {
        /// <summary>
        /// Burst-compiled single-shot job. It performs two side raycasts and writes one factor into
        /// the output array.
        /// </summary>
        [BurstCompile]
        struct ComputeTurbulenceJob : IJob
        {
            public Unity.Mathematics.float3 CarPosition;
            public Unity.Mathematics.float3 Right;
            public Unity.Mathematics.float3 Forward;
            public Unity.Mathematics.float3 Up;
            public float RaycastDistance;
            public CollisionFilter CameraCollisionFilter;
            
            [ReadOnly] public PhysicsWorld PhysicsWorldRO;
            [WriteOnly] public NativeArray<float> TurbulenceOutput;

            public void Execute()
            {
                // We want the camera to shake. We achieve that by computing a turbulence factor that will be used by the various 
                // camera modules to shake themselves.
                // World space cameras will directly position themselves depending on the computed turbulence factor.
                //  They achieve this by querying the distance between the target vehicle actor and the closest geometry around 
                //  them in a meaningful way.
                // Since FirstPerson vehicle camera is the only camera that also uses FOV effets, we only want it to 
                //  shake its vehicle, but not both its FOV and its vehicle.
                // Which is why this class only computes the turbulence factor. On the other hand, the FirstPerson camera
                //  manager will take this factor and use it in its sur-modules for both the FOV and vehicle shake.

                // Raycast left and right to get closest free distance
                var startLeft = CarPosition + Forward - Right + Up / 2.0f;
                // Both rays start one forward vector ahead and half an up vector above the car,
                // one right vector to each side. Scales therefore follow the lengths of the
                // direction vectors.
                var startRight = CarPosition + Forward + Right + Up/2.0f;
                
                var raycastRightInput = new RaycastInput()
                {
                    Start = startRight,
                    End = startRight + Right * RaycastDistance, // we want the car's probing area to be RaycasDistanceMeters wide.
                    Filter = CameraCollisionFilter
                };

                // MaxValue marks "no hit", so Min picks whichever side actually hit.
                var rightHitFraction = Single.MaxValue;
                if (PhysicsWorldRO.CastRay(raycastRightInput, out Unity.Physics.RaycastHit rightHitInput))
                {
                    // Fraction is 0 to 1 along the ray. Multiplying by the ray length gives the
                    // hit distance. Example: fraction 0.25 with length 1 gives 0.25.
                    rightHitFraction = rightHitInput.Fraction * RaycastDistance;
                }

                var raycastLeftInput = new RaycastInput
                {
                    Start = startLeft,
                    End = startLeft - Right * RaycastDistance,
                    Filter = CameraCollisionFilter
                };

                var leftHitFraction = float.MaxValue;
                if (PhysicsWorldRO.CastRay(raycastLeftInput, out Unity.Physics.RaycastHit leftHit))
                {
                    leftHitFraction = leftHit.Fraction * RaycastDistance;
                }
                
                // Only the nearer side counts, so a wall on one side shakes as hard as walls on
                // both sides.
                var closestObstacle = Mathf.Min(rightHitFraction, leftHitFraction);
                
                // The closer the obstacle, the stronger the turbulence.
                if (closestObstacle < float.MaxValue)
                {
                    // This parameter is used in FirstPersonVehicleBaseVibrationModule.UpdateCarTurbulenceShake
                    TurbulenceOutput[0] = RaycastDistance - (closestObstacle / RaycastDistance);
                }
                else
                {
                    // Nothing hit on either side gives no turbulence.
                    TurbulenceOutput[0] = 0;
                }
            }
        }
        
        #region Values
        
        #region Public members

        /// <summary>
        /// De-duplicated subscription, forwarding the dynamics collisions of this vehicle.
        /// </summary>
        public override event Action<CollisionEventArgs>  CollisionEvent
        {
            add     { _collisionEvent    -= value;               _collisionEvent += value; }
            remove  { _collisionEvent    -= value;                    }
        }
        
        public override DrivingSurface DrivingSurface { get { return _drivingSurface; } }

        public override bool IsDrifting { get { return _isDrifting; } }

        public override float TurbulenceFactor => _turbulenceFactor;

        public override bool EnableTurbulenceComputing
        {
            get => _enableTurbulenceComputing;
            set => _enableTurbulenceComputing = value;
        }

        #endregion

        #region Private members
        
        private DrivingSurface      _drivingSurface;
        private bool                _isDrifting;
        private float               _turbulenceFactor;
        /// <summary>
        /// Length of each side ray, also passed to the job as RaycastDistance.
        /// </summary>
        private float               _turbulenceAreaWidth = 1;

        private VehicleActor   _vehicleActor;
        private Dynamics       _dynamics;
        private bool           _enableTurbulenceComputing;
        private CollisionFilter _cameraCollisionFilter;
        private NativeArray<float>  _turbulenceOutput;
        private Action<CollisionEventArgs> _collisionEvent;
        
        #endregion
        #endregion
        
        #region Member functions

        /// <summary>
        /// Reads the collision filter from VehicleDynamicsManager.Instance, so that manager must
        /// exist when the module is built. The one-element persistent array receives the job result
        /// and must be disposed in Delete.
        /// </summary>
        public VehicleActorCameraEffectsModule(VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;
            _cameraCollisionFilter = VehicleDynamicsManager.Instance.RaycastCollisionFilter;
            _turbulenceOutput = new NativeArray<float>(1, Allocator.Persistent);
        }
        
        public override void Delete()
        {
            _dynamics = null;
            
            // Unregisters from the dynamics module so it no longer holds a callback into this
            // deleted module.
            var dynamicsModule = _vehicleActor.DynamicsModule;
            if (dynamicsModule != null)
            {
                dynamicsModule.UnregisterToCollisionEvent(HandleDynamicsCollisionEvent);
            }

            // The IsCreated guard keeps a second Delete from disposing twice.
            if (_turbulenceOutput.IsCreated)
            {
                _turbulenceOutput.Dispose();
            }
            
            _collisionEvent = null;
        }
        public override void Deactivate() {}
        public override void Activate() {}
        
        /// <summary>
        /// Without a dynamics module there is no dynamics to read, and the turbulence factor stays
        /// 0.
        /// </summary>
        public override void Initialize()
        {
            if (_vehicleActor.DynamicsModule != null)
            {
                var dynamicsModule  = _vehicleActor.DynamicsModule;

                _dynamics           = dynamicsModule.Dynamics;
                dynamicsModule.RegisterToCollisionEvent(HandleDynamicsCollisionEvent);
            }
        }
        /// <summary>
        /// Turbulence is computed only while enabled. Otherwise the last value is kept.
        /// </summary>
        public override void Update() 
        {
            if (_enableTurbulenceComputing)
            {
                UpdateLateralTurbulenceFactor();
            }
        }

        private void HandleDynamicsCollisionEvent(CollisionEventArgs collisionEventArgs)
        {
            _collisionEvent?.Invoke(collisionEventArgs);
        }

        private void UpdateLateralTurbulenceFactor()
        {                           
            // A missing dynamics or DOTS manager yields zero instead of querying the physics
            // world.
            if (_dynamics == null)
            {
                _turbulenceFactor = 0;
                return;
            }

            if (!CommonDOTSManager.HasInstance)
            {
                _turbulenceFactor = 0;
                return;
            }

            // Reads the current physics world through the DOTS singleton and passes it to the job
            // as read-only data.
            var physicsWorldSingleton = DOTSSingletonHelper.GetOrCreateSingleton<PhysicsWorldSingleton>();
            var physicsWorldRO = physicsWorldSingleton.PhysicsWorld;
            
            var carPosition = _dynamics.Position;
            var right = _dynamics.RightVector;
            var forward = _dynamics.ForwardVector;
            var up = _dynamics.UpVector;

            var turbulenceJob = new ComputeTurbulenceJob()
            {
                CarPosition = carPosition,
                Right = right,
                Forward = forward,
                Up = up,
                RaycastDistance = _turbulenceAreaWidth,
                CameraCollisionFilter = _cameraCollisionFilter,
                PhysicsWorldRO = physicsWorldRO,
                TurbulenceOutput = _turbulenceOutput
            };
            
            // Run executes the job synchronously on this thread, so the output can be read right
            // after.
            turbulenceJob.Run();
            
            // result
            _turbulenceFactor = _turbulenceOutput[0];
        }
        
        #endregion
    }
}
