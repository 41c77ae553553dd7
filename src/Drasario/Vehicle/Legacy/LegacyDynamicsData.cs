
/*
 * Builds the top-level legacy vehicle record from a DynamicsData. Engine, gearbox, clutch, braking
 * and steering data go into nested legacy objects that already exist here, while scalar
 * coefficients are copied directly. The parameter container is cloned. Drive mode, differential,
 * four-wheel, telemetry and self-aligning torque values are copied only when the source is a
 * CarDynamicsData.
 */
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Vehicle.Legacy
{
    /// <summary>
    /// Root of the legacy vehicle save format. Convert copies the current dynamics data into it,
    /// converting sub-objects in place.
    /// </summary>
    [System.Serializable]
    public class LegacyDynamicsData : IData
    {
        [DtdSerializeField] private string _descriptionVersion = "0.1";
        [DtdSerializeField] private Vector3 _offsetToRemoveOnEachSideInMeters = Vector3.zero;

        /// <summary>
        /// Each nested legacy object is created here and never replaced. Convert calls into these
        /// instances instead of assigning new ones.
        /// </summary>
        [DtdSerializeField] private LegacyEngineMechanismData _engineData = new LegacyEngineMechanismData();
        [DtdSerializeField] private LegacyGearBoxMechanismData _gearBoxData = new LegacyGearBoxMechanismData();
        [DtdSerializeField] private LegacyClutchMechanismData _clutchData = new LegacyClutchMechanismData();
        /// <summary>
        /// These four coefficients default to zero, and every Convert call overwrites them.
        /// </summary>
        [DtdSerializeField] private float _antiPitchCoefficient = 0f;
        [DtdSerializeField] private float _antiRollCoefficient = 0f;
        [DtdSerializeField] private float _minVelocity = 0f;
        [DtdSerializeField] private float _maxPenaltyCoefficient = 0f;

        [DtdSerializeField] private LegacyBrakingControlData _brakingControlData = new LegacyBrakingControlData();
        [DtdSerializeField] private LegacySteeringControlData _steeringControlData = new LegacySteeringControlData();

        [DtdSerializeField] private DynamicsParamsDataContainer _paramsDataContainer = new DynamicsParamsDataContainer();



        /// <summary>
        /// The car-only fields below keep their defaults, such as rear-wheel drive and a torque of
        /// 1600, when the source is not CarDynamicsData.
        /// </summary>
        [DtdSerializeField] private DriveMode _driveMode = DriveMode.RearWheels;

        [DtdSerializeField] private LegacyDifferentialMechanismData _differentialData = new LegacyDifferentialMechanismData();
        [DtdSerializeField] private LegacyFourWheelElementData _fourWheelElementData = new LegacyFourWheelElementData();

        /// <summary>
        /// Filled from the source property TelemetryAccelerationFakeRatio, whose word order differs
        /// from this field's name.
        /// </summary>
        [DtdSerializeField] private float _telemetryFakeAccelerationRatio = 1f;

        [DtdSerializeField] private float _totalNominalSelfAlignedTorque = 1600;



        /// <summary>
        /// The order is shared sections first, then the parameter clone, then the car-only data.
        /// Because the nested objects are reused, each call updates them in place rather than
        /// building new ones.
        /// </summary>
        public void Convert(DynamicsData dynamicsData)
        {
            _descriptionVersion = dynamicsData.DescriptionVersion;
            _offsetToRemoveOnEachSideInMeters = dynamicsData.OffsetToRemoveOnEachSideInMeters;

            _engineData.Convert(dynamicsData.EngineData);
            _gearBoxData.Convert(dynamicsData.GearBoxData);
            _clutchData.Convert(dynamicsData.ClutchData);
            _antiPitchCoefficient = dynamicsData.AntiPitchCoefficient;
            _antiRollCoefficient = dynamicsData.AntiRollCoefficient;
            _minVelocity = dynamicsData.MinVelocity;
            _maxPenaltyCoefficient = dynamicsData.MaxPenaltyCoefficient;

            _brakingControlData.Convert(dynamicsData.BrakingControlData);
            _steeringControlData.Convert(dynamicsData.SteeringControlData);

            // Cloned into this object's own container, so the field keeps its instance and shares
            // no state with the source.
            _paramsDataContainer.Clone(dynamicsData.ParamsDataContainer);


            // The drive, differential, four-wheel and telemetry fields exist only for cars, so
            // they are copied only when the cast succeeds.
            var carDynamicsData = dynamicsData as CarDynamicsData;
            // A non-car source leaves these fields untouched rather than resetting them.
            // Converting a car and then a non-car source keeps the car's drive mode, differential
            // and torque values.
            if (carDynamicsData != null)
            {
                _driveMode = carDynamicsData.DriveMode;

                _differentialData.Convert(carDynamicsData.DifferentialData);
                _fourWheelElementData.Convert(carDynamicsData.FourWheelElementData);

                _telemetryFakeAccelerationRatio = carDynamicsData.TelemetryAccelerationFakeRatio;

                _totalNominalSelfAlignedTorque = carDynamicsData.TotalNominalSelfAlignedTorque;
            }
        }
    }
}
