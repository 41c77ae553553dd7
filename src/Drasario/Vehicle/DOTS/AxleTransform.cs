/*
 * Manages the two wheel transforms of one axle, front or rear by axle id, and passes entity
 * creation, activation, deactivation and destruction on to both wheels. InitializeColliders finds
 * or creates a hotspot GameObject under the dynamics transform for each side. Under that hotspot
 * it finds or creates a wheel GameObject, named from the axle and side suffix tables, and hands
 * both to the wheel. It then updates the axle data's width and hub position from the resulting
 * hotspots. UpdateFromNative copies each side's NativeWheel out of a NativeAxle and pushes it to
 * the matching wheel transform.
 */
using Drasario.Common;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Drasario.Physics.Dynamics;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    public class AxleTransform
    {
        private const string WHEEL_NAME = "Wheel";
        private const string HOTPOST_PREFIX = "H_";

        private WheelTransform[] _wheelTransforms;
        /// <summary>
        /// Indexes AXLE_SUFIX when building wheel names and offsets the wheel ids handed to each
        /// WheelTransform.
        /// </summary>
        private int _axleId;//Front or Rear

        public AxleTransform(CarDynamics carDynamics, int axleId)
        {
            _axleId = axleId;
            _wheelTransforms = new WheelTransform[2];
            for (int axleWheelIdentifier = 0; axleWheelIdentifier < _wheelTransforms.Length; axleWheelIdentifier++){
                // Wheel ids run axle by axle, two per axle: axle 0 gives ids 0 and 1, axle 1 gives
                // ids 2 and 3 (id = axleId * 2 + side slot).
                int wheelId = _axleId * _wheelTransforms.Length + axleWheelIdentifier;
                _wheelTransforms[axleWheelIdentifier] = new WheelTransform(carDynamics, wheelId);
            }
        }

        internal WheelTransform GetWheelTransform(AxleSide axleSide)
        {
            // The side's integer value is used directly as the array index, so it must be 0 or 1
            // for the two slots.
            return _wheelTransforms[(int)axleSide];
        }

        internal void CreateEntityComponent(Entity dynamicsEntity, Vector3 parentPosition)
        {
            for (int wheelId = 0; wheelId < _wheelTransforms.Length; wheelId++) {
                _wheelTransforms[wheelId].CreateEntityComponent(dynamicsEntity, parentPosition);
            }
        }

        internal void Activate()
        {
            for (int wheelId = 0; wheelId < _wheelTransforms.Length; wheelId++) {
                _wheelTransforms[wheelId].Activate();
            }
        }

        internal void Deactivate()
        {
            for (int wheelId = 0; wheelId < _wheelTransforms.Length; wheelId++) {
                _wheelTransforms[wheelId].Deactivate();
            }
        }

        internal void InitializeColliders(Dynamics dynamics, AxleHubMechanismData axleHubMechanismData)
        {
            for (AxleSide axleSide = AxleSide.Left; axleSide < AxleSide.Count; axleSide++) {
                WheelTransform wheelTransform = GetWheelTransform(axleSide);
                // For example, axle 0 on the left side gives "WheelFL", and its hotspot below is
                // named "H_WheelFL".
                string wheelName = WHEEL_NAME + AXLE_SUFIX[_axleId] + AXLE_SIDE_SUFIX[(int)axleSide];

                //Instantiate hotspot containing wheel if needed
                string hotspotName = HOTPOST_PREFIX + wheelName;
                // The search is recursive under the dynamics transform, so a hotspot that already
                // exists anywhere below it is reused as is and keeps its placement.
                Transform hotspotTransform = dynamics.Transform.FindChildRecursively(hotspotName);
                if (hotspotTransform == null) {
                    GameObject hotspot = new GameObject(hotspotName);
                    hotspot.transform.SetParent(dynamics.Transform);
                    // A new hotspot sits half the axle width to its side. With Width 1.6, left
                    // gets x = -1 * 0.8 = -0.8 and right gets x = +0.8, both at the axle data's
                    // local Y and Z.
                    hotspot.transform.localPosition = new Vector3(
                        AXLE_SIDE_SIGN[(int)axleSide] * axleHubMechanismData.Width / 2.0f,
                        axleHubMechanismData.LocalPositionY,
                        axleHubMechanismData.LocalPositionZ);
                    hotspotTransform = hotspot.transform;
                }

                //Instantiate wheel transform if needed
                Transform wheelTransformResult = hotspotTransform.FindChildRecursively(wheelName);
                // The wheel is looked up only under its own hotspot; a new one is placed at the
                // hotspot origin.
                if (wheelTransformResult == null) {
                    GameObject wheel = new GameObject(wheelName);
                    wheel.transform.SetParent(hotspotTransform);
                    wheel.transform.localPosition = Vector3.zero;
                    wheelTransformResult = wheel.transform;
                }

                wheelTransform.InitializeColliders(axleHubMechanismData.WheelData, wheelTransformResult, hotspotTransform);
            }

            //Update axle width
            axleHubMechanismData.UpdateWidth(GetWheelTransform(AxleSide.Left).HotspotTransform, GetWheelTransform(AxleSide.Right).HotspotTransform);

            //Compute hub position from hotspot setup
            axleHubMechanismData.FillDataFromHierarchy(GetWheelTransform(AxleSide.Left).HotspotTransform);
        }

        internal void UpdateFromNative(in NativeAxle nativeAxle)
        {
            //Copy both wheels
            for (AxleSide axleSide = AxleSide.Left; axleSide < AxleSide.Count; axleSide++) {
                WheelTransform wheelTransform = GetWheelTransform(axleSide);

                NativeWheel nativeWheel;
                unsafe {
                    // Dereferencing the pointer copies the NativeWheel by value into the local
                    // before it is handed to the wheel transform.
                    nativeWheel = *nativeAxle.GetWheel(axleSide);
                }
                wheelTransform.UpdateFromNative(nativeWheel);
            }
        }

        internal void Destroy()
        {
            for (int wheelId = 0; wheelId < _wheelTransforms.Length; wheelId++) {
                _wheelTransforms[wheelId].Destroy();
            }
        }

        //0 == front, 1 == back
        private static string[] AXLE_SUFIX = new string[]
        {
            "F",
            "R",
        };

        //0 == left, 1 == right
        private static string[] AXLE_SIDE_SUFIX = new string[]
        {
            "L",
            "R",
        };

        //0 == left, 1 == right
        private static int[] AXLE_SIGN = new int[]
        {
            1,
            -1,
        };

        //0 == left, 1 == right
        private static int[] AXLE_SIDE_SIGN = new int[]
        {
            -1,
            1,
        };
    }
}
