/*
 * Serialized car settings: drive mode, differential and four-wheel element data, a telemetry
 * acceleration ratio and a nominal self-aligned torque. Clone fills this instance's own
 * sub-objects from another instance. OnPostDeserialize migrates legacy differential data before
 * the four-wheel data runs its own post-processing. The Compute methods derive the centre of mass,
 * the driven wheel radius and each axle's share of drive from the drive mode and the axle data.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Dynamics data for cars.
    /// </summary>
    public class CarDynamicsData : DynamicsData
    {
        #region Fields

        [DtdSerializeField]
        private DriveMode _driveMode = Drasario.Vehicle.DriveMode.RearWheels;
        /// <summary>
        /// Legacy differential data, hidden in the inspector and read only in OnPostDeserialize to
        /// fill _differentialData.
        /// </summary>
        [DtdSerializeField]
        [HideInInspector]
        private DifferentialMechanismData _differentielData = new DifferentialMechanismData();
        [DtdSerializeField]
        private DifferentialMechanismData _differentialData = new DifferentialMechanismData();
        [DtdSerializeField]
        private FourWheelElementData _fourWheelElementData = new FourWheelElementData();

        [DtdSerializeField]
        private float _telemetryFakeAccelerationRatio = 1f;

        [DtdSerializeField]
        private float _totalNominalSelfAlignedTorque = 1600f;

        #endregion

        #region Properties

        /// <summary>
        /// Drive mode (wheel drive).
        /// </summary>
        public DriveMode DriveMode
        {
            get { return _driveMode; }
        }

        /// <summary>
        /// Computed differential mechanism data.
        /// </summary>
        public DifferentialMechanismData DifferentialData
        {
            get { return _differentialData; }
        }

        public FourWheelElementData FourWheelElementData
        {
            get { return _fourWheelElementData; }
        }

        public float TelemetryAccelerationFakeRatio
        {
            get { return _telemetryFakeAccelerationRatio; }
        }
        public float TotalNominalSelfAlignedTorque
        {
            get { return _totalNominalSelfAlignedTorque; }
        }
        #endregion

        #region Functions

        /// <inheritdoc />
        public override void Clone(IData data)
        {
            base.Clone(data);
            // Cloning onto itself skips the copies below.
            CarDynamicsData carDynamicsData = data as CarDynamicsData;
            // !!! Is it copied to itself ? !!!
            if (!ReferenceEquals(carDynamicsData, this))
            {
                // Sub-objects are filled through their own Clone instead of being reassigned, so
                // this instance keeps its own objects.
                _driveMode = carDynamicsData._driveMode;
                // Don't copy the old computed datas
                _differentialData.Clone(carDynamicsData._differentialData);
                // Full mechanism data
                _fourWheelElementData.Clone(carDynamicsData._fourWheelElementData);
                _telemetryFakeAccelerationRatio = carDynamicsData._telemetryFakeAccelerationRatio;
                _totalNominalSelfAlignedTorque = carDynamicsData._totalNominalSelfAlignedTorque;
            }
        }

        /// <inheritdoc />
        public override void OnPostDeserialize()
        {
            base.OnPostDeserialize();
            // A zero inertia on the first output shaft's input anchor is taken as absent data, and
            // the legacy field is copied in.
            if (_differentialData.FirstOutputShaftData.InputShaftAnchorData.Inertia == 0f)
            {
                // To deserialize old asset that don't have this data
                _differentialData.Clone(_differentielData);
            }
            _fourWheelElementData.OnPostDeserialize();
        }

        /// <inheritdoc />
        public override void OnPreRemove()
        {
            _differentialData.OnPreRemove();
            _fourWheelElementData.OnPreRemove();
            base.OnPreRemove();
        }

        /// <inheritdoc />
        public override void CreateNativeCurves(bool isForced = false)
        {
            // Four-wheel curves are built only when forced or not yet created; the base call
            // follows either way.
            if (isForced || !_isNativeCurveCreated)
            {
                _fourWheelElementData.CreateNativeCurves();
            }
            base.CreateNativeCurves(isForced);
        }

        /// <inheritdoc />
        internal override float3 ComputeLocalCenterOfMass()
        {
            // The centre of mass sits WheelBase × (1 − LoadBalancingRatio) toward -Z from the
            // front axle. For example, front Z 1.4, wheelbase 2.6 and ratio 0.55 give 1.4 − 1.17 =
            // 0.23, and a ratio of 1 puts it on the front axle.
            float z = FourWheelElementData.GetAxleData(FourWheelAxle.Front).LocalPositionZ - FourWheelElementData.WheelBase * (1f - FourWheelElementData.LoadBalancingRatio);
            return new float3(0f, FourWheelElementData.CenterOfMassLocalOffsetY, z);
        }

        /// <inheritdoc />
        internal override float3 ComputeLocalCenterOfPressure()
        {
            // The centre of pressure is taken to be the centre of mass.
            return ComputeLocalCenterOfMass();
        }

        /// <inheritdoc />
        internal override float ComputeAverageDrivenWheelRadius()
        {
            // Four-wheel drive averages both radii, so 0.33 and 0.35 give 0.34. An unknown mode
            // logs an error and returns 0.
            switch (_driveMode)
            {
                case DriveMode.RearWheels:
                    return _fourWheelElementData.GetAxleData(FourWheelAxle.Rear).WheelData.Radius;
                case DriveMode.FrontWheels:
                    return _fourWheelElementData.GetAxleData(FourWheelAxle.Front).WheelData.Radius;
                case DriveMode.FourWheels:
                    return (_fourWheelElementData.GetAxleData(FourWheelAxle.Front).WheelData.Radius + _fourWheelElementData.GetAxleData(FourWheelAxle.Rear).WheelData.Radius) * 0.5f;
            }

            IDrasarioLogger.LogError<VehicleRuntimeTags.CarDynamicsData>("Unknown drive mode " + _driveMode.ToString());
            return 0f;
        }

        /// <summary>
        /// Compute the drive mode coefficient for the specified axle.
        /// </summary>
        /// <param name="axle">Axle.</param>
        internal float ComputeDrivenCoefficient(FourWheelAxle axle)
        {
            // Share of drive per axle: 0.5 each for four-wheel drive, otherwise 1 for the driven
            // axle and 0 for the other. Both axles therefore total 1 for every known mode.
            switch (_driveMode)
            {
                case DriveMode.FourWheels:
                    return 0.5f;
                case DriveMode.RearWheels:
                    return axle == FourWheelAxle.Front ? 0f : 1f;
                case DriveMode.FrontWheels:
                    return axle == FourWheelAxle.Front ? 1f : 0f;
            }

            IDrasarioLogger.LogError<VehicleRuntimeTags.CarDynamicsData>("Unknown drive mode " + _driveMode.ToString());
            return 0f;
        }

        /// <summary>
        /// Compute the load ratio that is loading the requested axle.
        /// </summary>
        /// <param name="axle">Axle</param>
        /// <returns>Ratio</returns>
        public float ComputeLoadBalancingRatio(FourWheelAxle axle)
        {
            return _fourWheelElementData.ComputeLoadBalancingRatio(axle);
        }

        /// <inheritdoc />
        internal override NativeCurve GetResistantTorqueCoefficientAgainstAbsSlipRatioCurve()
        {
            return FourWheelElementData.ResistantTorqueCoefficientAgainstAbsSlipRatioCurveNative;
        }

        /// <inheritdoc />
        internal override NativeCurve GetResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve()
        {
            return FourWheelElementData.ResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurveNative;
        }

        #endregion
    }
}
