/*
 * Extends the MotionDebug snapshot with car-specific detail: four wheel motions, the two
 * differential output shafts, aerodynamics, network state and a full CarMotion. Each operation
 * runs the base version first and then walks the car parts in a fixed order. It reads from or
 * writes to either an entity's ECS components in the main world or a managed CarDynamics object.
 * Apply paths copy nested native structs out, edit them by ref and assign them back one level at a
 * time, wheel into axle and axle into car dynamics, before storing the result.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class CarMotionDebug : MotionDebug
    {
        WheelMotion _frontLeftWheelMotion;
        WheelMotion _frontRightWheelMotion;
        WheelMotion _rearLeftWheelMotion;
        WheelMotion _rearRightWheelMotion;
        /// <summary>
        /// These two are the differential's output shafts, filled from NativeShaftOutputFirst and
        /// NativeShaftOutputSecond.
        /// </summary>
        ShaftMotion _shaftMotionDifferentialFirstMotion;
        ShaftMotion _shaftMotionDifferentialSecondMotion;
        AeroMotion _aeroMotion;
        /// <summary>
        /// Filled by every fill path, from the entity or from the vehicle dynamics. The apply paths
        /// and Lerp leave it untouched.
        /// </summary>
        NetworkMotion _networkMotion;
        /// <summary>
        /// Left at its default by the constructor and filled only by the fill paths that call into
        /// it.
        /// </summary>
        CarMotion _carMotion;

        internal WheelMotion FrontLeftWheelMotion => _frontLeftWheelMotion;
        internal WheelMotion FrontRightWheelMotion => _frontRightWheelMotion;
        internal WheelMotion RearLeftWheelMotion => _rearLeftWheelMotion;
        internal WheelMotion RearRightWheelMotion => _rearRightWheelMotion;
        internal ShaftMotion ShaftMotionDifferentialFirst => _shaftMotionDifferentialFirstMotion;
        internal ShaftMotion ShaftMotionDifferentialSecond => _shaftMotionDifferentialSecondMotion;
        public AeroMotion AeroMotion => _aeroMotion;
        internal NetworkMotion NetworkMotion => _networkMotion;
        public CarMotion CarMotion => _carMotion;

        /// <summary>
        /// Creates each part up front, because Set, the fill methods and Lerp call into these parts
        /// directly. Network motion starts at its default value.
        /// </summary>
        public CarMotionDebug() : base()
        {
            _frontLeftWheelMotion = new WheelMotion();
            _frontRightWheelMotion = new WheelMotion();
            _rearLeftWheelMotion = new WheelMotion();
            _rearRightWheelMotion = new WheelMotion();
            _shaftMotionDifferentialFirstMotion = new ShaftMotion();
            _shaftMotionDifferentialSecondMotion = new ShaftMotion();
            _aeroMotion = new AeroMotion();
            _networkMotion = default;
        }
        /// <summary>
        /// Copies the base state first, then copies each part from its counterpart through that
        /// part's own Set, so this object keeps its own part instances.
        /// </summary>
        internal void Set(CarMotionDebug motionDebug)
        {
            base.Set(motionDebug);
            _frontRightWheelMotion.Set(motionDebug._frontRightWheelMotion);
            _frontLeftWheelMotion.Set(motionDebug._frontLeftWheelMotion);
            _rearLeftWheelMotion.Set(motionDebug._rearLeftWheelMotion);
            _rearRightWheelMotion.Set(motionDebug._rearRightWheelMotion);
            _shaftMotionDifferentialFirstMotion.Set(motionDebug._shaftMotionDifferentialFirstMotion);
            _shaftMotionDifferentialSecondMotion.Set(motionDebug._shaftMotionDifferentialSecondMotion);
            _aeroMotion.Set(motionDebug.AeroMotion);
            _networkMotion.Set(motionDebug._networkMotion);
            _carMotion.Set(motionDebug.CarMotion);
        }

        /// <summary>
        /// Writes the base data first, then each part under its field name in a fixed order, all
        /// with the caller's parentDataVersion. Each field is passed by ref so the serializer can
        /// read into it as well as write from it.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            serializer.SerializeObject(ref _frontLeftWheelMotion, nameof(_frontLeftWheelMotion), parentDataVersion);
            serializer.SerializeObject(ref _frontRightWheelMotion, nameof(_frontRightWheelMotion), parentDataVersion);
            serializer.SerializeObject(ref _rearLeftWheelMotion, nameof(_rearLeftWheelMotion), parentDataVersion);
            serializer.SerializeObject(ref _rearRightWheelMotion, nameof(_rearRightWheelMotion), parentDataVersion);
            serializer.SerializeObject(ref _shaftMotionDifferentialFirstMotion, nameof(_shaftMotionDifferentialFirstMotion), parentDataVersion);
            serializer.SerializeObject(ref _shaftMotionDifferentialSecondMotion, nameof(_shaftMotionDifferentialSecondMotion), parentDataVersion);
            serializer.SerializeObject(ref _aeroMotion, nameof(_aeroMotion), parentDataVersion);
            serializer.SerializeObject(ref _networkMotion, nameof(_networkMotion), parentDataVersion);
            serializer.SerializeObject(ref _carMotion, nameof(_carMotion), parentDataVersion);
        }
        /// <summary>
        /// Runs in three stages: the base apply, then the CarMotion apply, which stores its own
        /// results, then this method's wheel and aero values. The components are fetched again
        /// after the CarMotion call so that the edits below build on what it stored rather than on
        /// older copies.
        /// </summary>
        public override void ApplyNativeToComponentData(Entity entityECS)
        {
            base.ApplyNativeToComponentData(entityECS);

            _carMotion.ApplyNativeToComponentData(entityECS);

            var carDynamicsComponentData = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.GetComponentData<CarDynamicsComponentData>(entityECS);
            var dynamicsComponentData = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.GetComponentData<VehicleDynamicsComponentData>(entityECS);

            var carDynamics = carDynamicsComponentData.NativeCarDynamics;
            var nativeClutch = carDynamics.NativeClutch;
            var nativeEngine = carDynamics.NativeEngine;
            var nativeGearBox = carDynamics.NativeGearBox;
            // The inherited ApplyToNative writes this object's base values over the vehicle
            // dynamics, clutch, engine and gearbox that CarMotion has just set. The locals then
            // carry the drivetrain parts back into carDynamics.
            ApplyToNative(ref dynamicsComponentData.NativeVehicleDynamics, ref nativeClutch, ref nativeEngine, ref nativeGearBox);
            carDynamics.NativeClutch = nativeClutch;
            carDynamics.NativeEngine = nativeEngine;
            carDynamics.NativeGearBox = nativeGearBox;
            // Wheels sit two levels deep, inside an axle inside the car dynamics. Each wheel is
            // copied out and edited by ref, then placed into a copy of its axle, and that axle is
            // assigned back. Skipping either assignment loses the wheel edit.
            var nativeWheelFrontLeft = carDynamics.NativeFrontAxle.LeftWheel;
            var nativeWheelFrontRight = carDynamics.NativeFrontAxle.RightWheel;
            var nativeWheelRearLeft = carDynamics.NativeRearAxle.LeftWheel;
            var nativeWheelRearRight = carDynamics.NativeRearAxle.RightWheel;
            _frontLeftWheelMotion.ApplyNative(ref nativeWheelFrontLeft);
            _frontRightWheelMotion.ApplyNative(ref nativeWheelFrontRight);
            _rearLeftWheelMotion.ApplyNative(ref nativeWheelRearLeft);
            _rearRightWheelMotion.ApplyNative(ref nativeWheelRearRight);
            var nativeAxleFront = carDynamics.NativeFrontAxle;
            nativeAxleFront.LeftWheel = nativeWheelFrontLeft;
            nativeAxleFront.RightWheel = nativeWheelFrontRight;
            carDynamics.NativeFrontAxle = nativeAxleFront;
            var nativeAxleRear = carDynamics.NativeRearAxle;
            nativeAxleRear.LeftWheel = nativeWheelRearLeft;
            nativeAxleRear.RightWheel = nativeWheelRearRight;
            carDynamics.NativeRearAxle = nativeAxleRear;
            // The aero state lives on NativeFourWheelElement and is written back in the same way.
            var nativeElement = carDynamics.NativeFourWheelElement;
            _aeroMotion.ApplyNative(ref nativeElement);
            carDynamics.NativeFourWheelElement = nativeElement;
            // Runs once every part has been assigned, on the copy that is stored right after.
            carDynamics.PostApplyMotion(ref dynamicsComponentData.NativeVehicleDynamics);
            carDynamicsComponentData.NativeCarDynamics = carDynamics;

            // Only the two dynamics components are stored here; the transform and physics velocity
            // keep whatever the CarMotion apply set.
            BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.SetComponentData<CarDynamicsComponentData>(entityECS, carDynamicsComponentData);
            BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.SetComponentData<VehicleDynamicsComponentData>(entityECS, dynamicsComponentData);
        }
        /// <summary>
        /// Managed version of the apply above, in the same order: base, CarMotion, wheels, aero,
        /// then PostApplyMotion called through the Dynamics reference. dynamics must be a
        /// CarDynamics; otherwise the as cast yields null and the first axle access throws.
        /// </summary>
        public override void ApplyNativeToDynamics(Dynamics dynamics)
        {
            base.ApplyNativeToDynamics(dynamics);
            _carMotion.ApplyNativeToDynamics(dynamics);
            var carDynamics = dynamics as CarDynamics;
            var nativeWheelFrontLeft = carDynamics.NativeFrontAxle.LeftWheel;
            var nativeWheelFrontRight = carDynamics.NativeFrontAxle.RightWheel;
            var nativeWheelRearLeft = carDynamics.NativeRearAxle.LeftWheel;
            var nativeWheelRearRight = carDynamics.NativeRearAxle.RightWheel;
            _frontLeftWheelMotion.ApplyNative(ref nativeWheelFrontLeft);
            _frontRightWheelMotion.ApplyNative(ref nativeWheelFrontRight);
            _rearLeftWheelMotion.ApplyNative(ref nativeWheelRearLeft);
            _rearRightWheelMotion.ApplyNative(ref nativeWheelRearRight);
            var nativeAxleFront = carDynamics.NativeFrontAxle;
            nativeAxleFront.LeftWheel = nativeWheelFrontLeft;
            nativeAxleFront.RightWheel = nativeWheelFrontRight;
            carDynamics.NativeFrontAxle = nativeAxleFront;
            var nativeAxleRear = carDynamics.NativeRearAxle;
            nativeAxleRear.LeftWheel = nativeWheelRearLeft;
            nativeAxleRear.RightWheel = nativeWheelRearRight;
            carDynamics.NativeRearAxle = nativeAxleRear;
            var nativeElement = carDynamics.NativeFourWheelElement;
            _aeroMotion.ApplyNative(ref nativeElement);
            carDynamics.NativeFourWheelElement = nativeElement;
            dynamics.PostApplyMotion();
        }
        /// <summary>
        /// Reads the entity's components once and fills every part from those same copies. The base
        /// state is filled through the inherited FillFromNative, and this path does not call into
        /// CarMotion. Network motion reads from the entity itself.
        /// </summary>
        public override void FillFromNativeComponentData(Entity entityECS)
        {
            base.FillFromNativeComponentData(entityECS);
            var carDynamicsComponentData = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.GetComponentData<CarDynamicsComponentData>(entityECS);
            var dynamicsComponentData = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.GetComponentData<VehicleDynamicsComponentData>(entityECS);
            var nativeElement = carDynamicsComponentData.NativeCarDynamics;
            FillFromNative(dynamicsComponentData.NativeVehicleDynamics, nativeElement.NativeClutch, nativeElement.NativeEngine, nativeElement.NativeGearBox);
            _frontLeftWheelMotion.FillFromNative(nativeElement.NativeFrontAxle.LeftWheel);
            _frontRightWheelMotion.FillFromNative(nativeElement.NativeFrontAxle.RightWheel);
            _rearLeftWheelMotion.FillFromNative(nativeElement.NativeRearAxle.LeftWheel);
            _rearRightWheelMotion.FillFromNative(nativeElement.NativeRearAxle.RightWheel);
            _shaftMotionDifferentialFirstMotion.FillFromNative(nativeElement.NativeDifferential.NativeShaftOutputFirst);
            _shaftMotionDifferentialSecondMotion.FillFromNative(nativeElement.NativeDifferential.NativeShaftOutputSecond);
            _aeroMotion.FillFromNative(nativeElement.NativeFourWheelElement);
            _networkMotion.FillFromNativeComponentData(entityECS);
        }
        /// <summary>
        /// Fills from a managed CarDynamics, including the CarMotion part. Network motion is filled
        /// from the entity recorded on the dynamics object.
        /// </summary>
        public override void FillFromNativeDynamics(Dynamics dynamics)
        {
            base.FillFromNativeDynamics(dynamics);
            _carMotion.FillFromNativeDynamics(dynamics);
            var carDynamics = dynamics as CarDynamics;
            _frontLeftWheelMotion.FillFromNative(carDynamics.NativeFrontAxle.LeftWheel);
            _frontRightWheelMotion.FillFromNative(carDynamics.NativeFrontAxle.RightWheel);
            _rearLeftWheelMotion.FillFromNative(carDynamics.NativeRearAxle.LeftWheel);
            _rearRightWheelMotion.FillFromNative(carDynamics.NativeRearAxle.RightWheel);
            _shaftMotionDifferentialFirstMotion.FillFromNative(carDynamics.NativeDifferential.NativeShaftOutputFirst);
            _shaftMotionDifferentialSecondMotion.FillFromNative(carDynamics.NativeDifferential.NativeShaftOutputSecond);
            _aeroMotion.FillFromNative(carDynamics.NativeFourWheelElement);
            _networkMotion.FillFromNativeComponentData(dynamics.EntityECS);
        }
        /// <summary>
        /// Fills from native structs the caller already holds, with no entity lookup. Network
        /// motion is filled from the vehicle dynamics struct instead of from an entity, and the in
        /// parameters are only read.
        /// </summary>
        public void FillFromNativeDynamics(in DOTS.NativeCarDynamics nativeCarDynamics, in DOTS.NativeVehicleDynamics nativeDynamics)
        {
            var nativeClutch = nativeCarDynamics.NativeClutch;
            var nativeEngine = nativeCarDynamics.NativeEngine;
            var nativeGearBox = nativeCarDynamics.NativeGearBox;
            _carMotion.FillFromNativeComponentData(nativeCarDynamics, nativeDynamics);
            FillFromNative(nativeDynamics, nativeClutch, nativeEngine, nativeGearBox);
            _frontLeftWheelMotion.FillFromNative(nativeCarDynamics.NativeFrontAxle.LeftWheel);
            _frontRightWheelMotion.FillFromNative(nativeCarDynamics.NativeFrontAxle.RightWheel);
            _rearLeftWheelMotion.FillFromNative(nativeCarDynamics.NativeRearAxle.LeftWheel);
            _rearRightWheelMotion.FillFromNative(nativeCarDynamics.NativeRearAxle.RightWheel);
            _shaftMotionDifferentialFirstMotion.FillFromNative(nativeCarDynamics.NativeDifferential.NativeShaftOutputFirst);
            _shaftMotionDifferentialSecondMotion.FillFromNative(nativeCarDynamics.NativeDifferential.NativeShaftOutputSecond);
            _aeroMotion.FillFromNative(nativeCarDynamics.NativeFourWheelElement);
            _networkMotion.FillFromNativeDynamics(nativeDynamics);
        }

        /// <summary>
        /// Both snapshots must be CarMotionDebug; otherwise prev or next is null and the first part
        /// access throws. After the base, every part is blended with the same ratio. Network motion
        /// is not interpolated and keeps this object's current value.
        /// </summary>
        public override void Lerp(MotionDebug previousMotion, MotionDebug nextMotion, float ratio)
        {
            var prev = previousMotion as CarMotionDebug;
            var next = nextMotion as CarMotionDebug;
            base.Lerp(previousMotion, nextMotion, ratio);
            _carMotion.Lerp(prev.CarMotion, next.CarMotion, ratio);
            _frontLeftWheelMotion.Lerp(prev._frontLeftWheelMotion, next._frontLeftWheelMotion, ratio);
            _frontRightWheelMotion.Lerp(prev._frontRightWheelMotion, next._frontRightWheelMotion, ratio);
            _rearLeftWheelMotion.Lerp(prev._rearLeftWheelMotion, next._rearLeftWheelMotion, ratio);
            _rearRightWheelMotion.Lerp(prev._rearRightWheelMotion, next._rearRightWheelMotion, ratio);
            _shaftMotionDifferentialFirstMotion.Lerp(prev._shaftMotionDifferentialFirstMotion, next._shaftMotionDifferentialFirstMotion, ratio);
            _shaftMotionDifferentialSecondMotion.Lerp(prev._shaftMotionDifferentialSecondMotion, next._shaftMotionDifferentialSecondMotion, ratio);
            _aeroMotion.Lerp(prev._aeroMotion, next._aeroMotion, ratio);
        }
    }
}
