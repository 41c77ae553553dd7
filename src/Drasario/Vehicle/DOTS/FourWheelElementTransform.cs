/*
 * Holds the front and rear AxleTransform of a four-wheeled car and passes activation, entity
 * creation, native-state copying and destruction on to both. GetWheelTransform splits a four-wheel
 * index into axle and side to reach one wheel's Transform. InitializeColliders sets up each axle's
 * hotspots while the dynamics rotation is reset to identity. It then derives the wheelbase from
 * the front-left and rear-left hotspots before restoring the rotation.
 */
using Unity.Entities;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    public class FourWheelElementTransform
    {
        private AxleTransform[] _axleTransforms;

        public FourWheelElementTransform(CarDynamics carDynamics)
        {
            _axleTransforms = new AxleTransform[2];
            for (int axleId = 0; axleId < _axleTransforms.Length; axleId++) {
                // Axle index 0 and 1 become the axle ids that AxleTransform turns into wheel ids 0
                // to 3.
                _axleTransforms[axleId] = new AxleTransform(carDynamics, axleId);
            }
        }

        internal void Activate()
        {
            for (int axleId = 0; axleId < _axleTransforms.Length; axleId++) {
                _axleTransforms[axleId].Activate();
            }
        }

        internal void Deactivate()
        {
            for (int axleId = 0; axleId < _axleTransforms.Length; axleId++) {
                _axleTransforms[axleId].Deactivate();
            }
        }

        //Return transform with 4W order as identifier
        public Transform GetWheelTransform(int wheelId)
        {
            // Both helpers take the same four-wheel index. Their results index the axle array and
            // that axle's two-slot side array directly.
            FourWheelAxle axle = FourWheelElementUtils.ComputeAxle((FourWheel)wheelId);
            AxleSide axleSide = FourWheelElementUtils.ComputeAxleSide((FourWheel)wheelId);
            return _axleTransforms[(int)axle].GetWheelTransform(axleSide).Transform;
        }

        internal AxleTransform GetAxleTransform(FourWheelAxle axleType)
        {
            return _axleTransforms[(int)axleType];
        }

        internal void InitializeColliders(Dynamics dynamics, FourWheelElementData fourWheelElementData)
        {
            //Temporarty switch off rotation for hotspot instanciation
            Quaternion tempDynamicRotation = dynamics.transform.rotation;
            // The saved rotation is put back only after the loop and SetWheelBase have completed;
            // an exception in between leaves the identity rotation in place.
            dynamics.transform.rotation = Quaternion.identity;

            for (FourWheelAxle fourWheelAxle = FourWheelAxle.Front; fourWheelAxle < FourWheelAxle.Count; fourWheelAxle++) {
                AxleHubMechanismData axleData = fourWheelElementData.AxleDataArray[(int)fourWheelAxle];
                // The axle data is indexed by the same enum value as the axle transform, so
                // AxleDataArray needs an entry for every FourWheelAxle below Count.
                GetAxleTransform(fourWheelAxle).InitializeColliders(dynamics, axleData);
            }
            // Both arguments are left-side hotspots, so the wheelbase is measured along the left
            // wheels only.
            fourWheelElementData.SetWheelBase(
                GetAxleTransform(FourWheelAxle.Front).GetWheelTransform(AxleSide.Left).HotspotTransform,
                GetAxleTransform(FourWheelAxle.Rear).GetWheelTransform(AxleSide.Left).HotspotTransform);

            dynamics.transform.rotation = tempDynamicRotation;
        }

        public void CreateEntityComponent(Entity dynamicsEntity, Vector3 parentPosition)
        {
            for (FourWheelAxle fourWheelAxle = FourWheelAxle.Front; fourWheelAxle < FourWheelAxle.Count; fourWheelAxle++) {
                GetAxleTransform(fourWheelAxle).CreateEntityComponent(dynamicsEntity, parentPosition);
            }
        }

        public void UpdateFromNative(in NativeCarDynamics nativeCarDynamics)
        {
            //Copy all axles one by one
            for (FourWheelAxle fourWheelAxle = FourWheelAxle.Front; fourWheelAxle < FourWheelAxle.Count; fourWheelAxle++) {
                AxleTransform axleTransform = GetAxleTransform(fourWheelAxle);

                // The axle is fetched fresh for each enum value and passed by in-reference to the
                // matching axle transform.
                NativeAxle nativeAxle = nativeCarDynamics.GetAxle(fourWheelAxle);
                axleTransform.UpdateFromNative(nativeAxle);
            }
        }

        internal void Destroy()
        {
            for (int axleId = 0; axleId < _axleTransforms.Length; axleId++) {
                _axleTransforms[axleId].Destroy();
            }
        }
    }
}
