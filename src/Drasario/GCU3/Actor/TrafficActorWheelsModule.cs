/*
 * Finds the wheel hotspots of a traffic vehicle's model and animates them every frame from its
 * TrafficDynamics. InitializeWheels must run first. It reads the maximum steering angle and finds
 * the left and right front wheels and every left and right rear wheel by hotspot name, setting the
 * initialized flag only if all four lookups succeed. Update then turns the front wheels by the
 * steering position scaled to that angle and spins every wheel with the longitudinal velocity,
 * keeping the rear wheels straight.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Vehicle;
using Drasario.GCU3.Dynamics;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.Actor
{
    public class TrafficActorWheelsModule : IActorModule, IDeletable, IUpdatableActorModule
    {
        #region Constants
        /// <summary>
        /// Indexed by the FourWheelAxle value cast to int.
        /// </summary>
        private static string[] AXLE_SUFIX = new string[] { "F", "R" };
        /// <summary>
        /// Indexed by the AxleSide value cast to int.
        /// </summary>
        private static string[] AXLE_SIDE_SUFIX = new string[] { "L", "R" };

        private const string WHEEL_NAME = "Wheel";
        private const string HOTPOST_PREFIX = "H_";
        #endregion

        #region Private members
        private TrafficDynamics _trafficDynamics;
        /// <summary>
        /// El dinamico de vehículo que contiene la representación del vehículo que se mueve.
        /// </summary>
        public TrafficDynamics TrafficDynamics { get { return _trafficDynamics; } protected set { _trafficDynamics = value; } }

        private TrafficActor _trafficActor;

        /// <summary>
        /// Stored in radians, converted from degrees in InitializeWheels.
        /// </summary>
        private float _maxWheelSteeringAngle;
        private TrafficWheel _leftFrontWheel;
        private TrafficWheel _rightFrontWheel;
        /// <summary>
        /// Rear sides hold lists because every child matching a rear hotspot name is animated, so a
        /// side may have more than one rear wheel.
        /// </summary>
        private List<TrafficWheel> _leftRearWheelList = new List<TrafficWheel>();
        private List<TrafficWheel> _rightRearWheelList = new List<TrafficWheel>();
        /// <summary>
        /// Set by InitializeWheels; while it is false, Update does nothing.
        /// </summary>
        private bool _isInitialized = false;
        #endregion

        #region Constructor
        /// <summary>
        /// Fetches TrafficDynamics from the actor's components; InitializeWheels searches its
        /// transform for the wheels, and Update reads its velocity and steering.
        /// </summary>
        public TrafficActorWheelsModule(TrafficActor trafficActor)
        {
            _trafficActor = trafficActor;
            TrafficDynamics = _trafficActor.GetComponent<TrafficDynamics>();
        }
        #endregion

        #region IActorManager Inherited Functions

        #region IActorModule
        /// <summary>
        /// The lifecycle callbacks do nothing; the wheels are set up only through InitializeWheels.
        /// </summary>
        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void Delete()
        {
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleAttached()
        {
        }

        public void OnModuleDetached()
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }

        /// <summary>
        /// Moves the actor to the world origin with identity rotation while the wheels are
        /// initialized, so whatever TryInitializeWheel reads from the wheel transforms is taken in
        /// that pose. The original pose is restored afterwards. The coroutine finishes without
        /// yielding.
        /// </summary>
        public IEnumerator InitializeWheels()
        {
            Vector3 parentPreviousPosition = _trafficActor.transform.position;
            Quaternion parentPreviousRotation = _trafficActor.transform.rotation;
            _trafficActor.transform.position = Vector3.zero;
            _trafficActor.transform.rotation = Quaternion.identity;

            TrafficDynamicsDescription trafficDinamicDescription = _trafficActor.VehicleModel.GetPhysicsDescription() as TrafficDynamicsDescription;
            // For example, a maximum of 30 degrees gives about 0.5236 radians.
            _maxWheelSteeringAngle = trafficDinamicDescription.TrafficDynamicsData.MaxWheelSteeringInDeg * Constants.DegToRad;

            // The &= operator evaluates every lookup even after one fails, so all wheels are still
            // searched, but the flag ends true only if all four lookups succeed.
            _isInitialized = true;
            _isInitialized &= TryGetFrontWheel(AxleSide.Left, out _leftFrontWheel);
            _isInitialized &= TryGetFrontWheel(AxleSide.Right, out _rightFrontWheel);
            _isInitialized &= TryGetRearWheels(AxleSide.Left, out _leftRearWheelList);
            _isInitialized &= TryGetRearWheels(AxleSide.Right, out _rightRearWheelList);

            _trafficActor.transform.position = parentPreviousPosition;
            _trafficActor.transform.rotation = parentPreviousRotation;
            yield break;
        }

        // Esto lo hago para no machacar la declaración estaática de los hotspot ruedas
        private string GetHotspotWheelName(FourWheelAxle fourWheelAxle, AxleSide axleSide)
        {
            // If Front and Left both cast to 0, the name is "H_" + "Wheel" + "F" + "L", that is
            // H_WheelFL.
            string wheelName = WHEEL_NAME + AXLE_SUFIX[(int)fourWheelAxle] + AXLE_SIDE_SUFIX[(int)axleSide];
            return HOTPOST_PREFIX + wheelName;
        }

        /// <summary>
        /// Always hands out a new TrafficWheel, even on failure; the result is false when no child
        /// has the hotspot name or TryInitializeWheel fails.
        /// </summary>
        private bool TryGetFrontWheel(AxleSide axleSide, out TrafficWheel trafficWheel)
        {
            trafficWheel = new TrafficWheel();
            string wheelName = GetHotspotWheelName(FourWheelAxle.Front, axleSide);

            Transform wheeltransform = TrafficDynamics.Transform.FindChildRecursively(wheelName, false);
            if (wheeltransform != null)
            {
                return trafficWheel.TryInitializeWheel(wheeltransform);
            }

            return false;
        }

        /// <summary>
        /// Collects every child that matches the rear hotspot name. Returns true when at least one
        /// is found, and each match is added to the list whatever TryInitializeWheel returns.
        /// </summary>
        private bool TryGetRearWheels(AxleSide axleSide, out List<TrafficWheel> trafficWheelList)
        {
            trafficWheelList = new List<TrafficWheel>();
            string wheelName = GetHotspotWheelName(FourWheelAxle.Rear, axleSide);

            List<Transform> wheelTransformList = new List<Transform>();
            TrafficDynamics.Transform.FindChildrenRecursively(wheelName, ref wheelTransformList);
            if (wheelTransformList.Count > 0)
            {
                bool hasBeenInitialized = true;
                foreach (Transform wheelTransfrom in wheelTransformList)
                {
                    TrafficWheel trafficWheel = new TrafficWheel();
                    trafficWheel.TryInitializeWheel(wheelTransfrom);
                    trafficWheelList.Add(trafficWheel);
                }

                return hasBeenInitialized;
            }

            return false;
        }

        public void Update(float deltaTime)
        {
            if (!_isInitialized)
            {
                return;
            }

            // While the game is paused, the wheels keep their last pose.
            if (PauseManager.Instance.IsPaused)
            {
                return;
            }

            // Front wheels turn by the steering position times the maximum angle; for example, 0.5
            // with a 0.5236 radian maximum gives 0.2618 radians. Rear wheels get 0, so they only
            // spin with the same longitudinal velocity.
            float longitudinalVelocity = TrafficDynamics.GetLongitudinalVelocity(true);
            float wheelSteeringAngle = TrafficDynamics.GetSteeringPosition() * _maxWheelSteeringAngle;
            _leftFrontWheel.UpdateTransformComponents(wheelSteeringAngle, longitudinalVelocity, deltaTime);
            _rightFrontWheel.UpdateTransformComponents(wheelSteeringAngle, longitudinalVelocity, deltaTime);

            int i = 0;
            for (i = 0; i < _leftRearWheelList.Count; i++)
            {
                _leftRearWheelList[i].UpdateTransformComponents(0, longitudinalVelocity, deltaTime);
            }

            for (i = 0; i < _rightRearWheelList.Count; i++)
            {
                _rightRearWheelList[i].UpdateTransformComponents(0, longitudinalVelocity, deltaTime);
            }
        }
        #endregion

        #endregion
    }
}
