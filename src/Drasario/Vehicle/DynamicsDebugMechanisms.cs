/*
 * Holds the widget components for the vehicle dynamics debug panel; each takes a motion object and
 * writes its fields into DynamicsDebugUIValues rows. They share the abstract IDebugUIMechanism
 * base, which clones a scalar or Vector3 row prefab under a given parent and titles it. The aero,
 * contact patch and network widgets create in Awake any row left unassigned in the inspector. The
 * flags widget builds all its rows from the DynamicsFlag enum, and the rest need every row
 * assigned in the inspector. Composite widgets hand parts of their motion to nested widgets; for
 * example, an axle passes each wheel's motion to a wheel widget.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;
using Constants = Drasario.Common.Constants;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Aero screen widget; the drag and side-force impulses are Vector3 rows and the other six are
    /// scalar rows.
    /// </summary>
    public class AeroMotionDebugUI : IDebugUIMechanism
    {
        [SerializeField]
        private GameObject _valuesRoot;

        [SerializeField]
        private DynamicsDebugUIValues _localDragImpulseDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _localSideForceImpulseDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _extraAeroDampingScaleDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _extraAeroLoadScaleDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _aeroDampingInKgDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _aeroLateralDampingInKgDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _aeroLoadInKgDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _aeroGroundLoadInKgDebugUI;

        /// <summary>
        /// Creates only the rows left null in the inspector, using the Vector3 template for the two
        /// impulse rows. _valuesRoot must be assigned whenever any row is missing, and the creation
        /// order sets the rows' order under it.
        /// </summary>
        internal void Awake()
        {
            if (_localDragImpulseDebugUI == null)
            {
                _localDragImpulseDebugUI = CreateDynamicsDebugUIValuesVector3("LocalDragImp.", _valuesRoot.transform);
            }

            if (_localSideForceImpulseDebugUI == null)
            {
                _localSideForceImpulseDebugUI = CreateDynamicsDebugUIValuesVector3("LocalSideForceImp.", _valuesRoot.transform);
            }

            if (_extraAeroDampingScaleDebugUI == null)
            {
                _extraAeroDampingScaleDebugUI = CreateDynamicsDebugUIValues("ExtraAeroDampingScale", _valuesRoot.transform);
            }

            if (_extraAeroLoadScaleDebugUI == null)
            {
                _extraAeroLoadScaleDebugUI = CreateDynamicsDebugUIValues("ExtraAeroLoadScale", _valuesRoot.transform);
            }

            if (_aeroDampingInKgDebugUI == null)
            {
                _aeroDampingInKgDebugUI = CreateDynamicsDebugUIValues("AeroDampingInKg", _valuesRoot.transform);
            }

            if (_aeroLateralDampingInKgDebugUI == null)
            {
                _aeroLateralDampingInKgDebugUI = CreateDynamicsDebugUIValues("AeroLateralDampingInKg", _valuesRoot.transform);
            }

            if (_aeroLoadInKgDebugUI == null)
            {
                _aeroLoadInKgDebugUI = CreateDynamicsDebugUIValues("AeroLoadInKg", _valuesRoot.transform);
            }

            if (_aeroGroundLoadInKgDebugUI == null)
            {
                _aeroGroundLoadInKgDebugUI = CreateDynamicsDebugUIValues("AeroGroundLoadInKg", _valuesRoot.transform);
            }
        }

        /// <summary>
        /// Vector rows take an extra 1.0f argument, as in the joint constraint widget; scalar
        /// values are shown as received, with no unit conversion.
        /// </summary>
        internal void SetValues(AeroMotion motion)
        {
            _localDragImpulseDebugUI.SetValue(motion.LocalDragImpulse, 1.0f);
            _localSideForceImpulseDebugUI.SetValue(motion.LocalSideForceImpulse, 1.0f);
            _extraAeroDampingScaleDebugUI.SetValue(motion.ExtraAeroDampingScale);
            _extraAeroLoadScaleDebugUI.SetValue(motion.ExtraAeroLoadScale);
            _aeroDampingInKgDebugUI.SetValue(motion.AeroDampingInKg);
            _aeroLateralDampingInKgDebugUI.SetValue(motion.AeroLateralDampingInKg);
            _aeroLoadInKgDebugUI.SetValue(motion.AeroLoadInKg);
            _aeroGroundLoadInKgDebugUI.SetValue(motion.AeroGroundLoadInKg);
        }
    }

    /// <summary>
    /// Axle screen entry: two wheel widgets plus five axle-level rows, all of which must be
    /// assigned in the inspector.
    /// </summary>
    public class AxleDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private WheelDebugUIMechanism _leftWheelDebugUI;

        [SerializeField]
        private WheelDebugUIMechanism _rightWheelDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _lateralVelocityDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _longitudinalVelocityDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _deltaAngleDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _contactNormalOffsetDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _slipRatioDebugUI;

        internal void SetValues(AxleMotion axleMotion, WheelMotion leftWheelMotion, WheelMotion rightWheelMotion)
        {
            _leftWheelDebugUI.SetValues(leftWheelMotion);
            _rightWheelDebugUI.SetValues(rightWheelMotion);

            // Both velocities are converted from metres per second to km/h, and the angle from
            // radians to degrees, before display. The contact normal offset and slip ratio are
            // shown unconverted.
            _lateralVelocityDebugUI.SetValue(axleMotion.LateralVelocity * Constants.MpsToKmph);
            _longitudinalVelocityDebugUI.SetValue(axleMotion.LongitudinalVelocity * Constants.MpsToKmph);
            _deltaAngleDebugUI.SetValue(axleMotion.Angle * Constants.RadToDeg);
            _contactNormalOffsetDebugUI.SetValue(axleMotion.ContactNormalOffset);
            _slipRatioDebugUI.SetValue(axleMotion.SlipRatio);
        }
    }

    /// <summary>
    /// Friction screen entry that only forwards each wheel's motion to the matching left or right
    /// friction widget.
    /// </summary>
    public class AxleFrictionDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private WheelFrictionDebugUIMechanism _leftWheelFrictionDebugUI;

        [SerializeField]
        private WheelFrictionDebugUIMechanism _rightWheelFrictionDebugUI;

        internal void SetValues(WheelMotion leftWheelMotion, WheelMotion rightWheelMotion)
        {
            _leftWheelFrictionDebugUI.SetValues(leftWheelMotion);
            _rightWheelFrictionDebugUI.SetValues(rightWheelMotion);
        }
    }

    public class ClutchDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private DynamicsDebugUIValues _clutchState;

        [SerializeField]
        private DynamicsDebugUIValues _clutchPosition;

        internal void SetValues(ClutchMotion motion)
        {
            // Both clutch values are passed through ToString, so they appear as their types'
            // default text rather than as numeric rows.
            _clutchState.SetValue(motion.State.ToString());
            _clutchPosition.SetValue(motion.Position.ToString());
        }
    }

    /// <summary>
    /// Contact patch widget; its joint constraint sub-widget is never created in Awake and must be
    /// assigned in the inspector.
    /// </summary>
    public class ContactPatchDebugUI : IDebugUIMechanism
    {
        [SerializeField]
        private GameObject _valuesRoot;

        [SerializeField]
        private DynamicsDebugUIValues _lateralVelocityDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _longitudinalVelocityDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _slipAngleDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _angularVelocityDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _contactLongitudinalVelocityDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _slipRatioDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _resistantTorqueRatioDebugUI;

        [SerializeField]
        private JointConstraintDebugUI _jointConstraintDebugUI;

        /// <summary>
        /// Uses the same creation-if-null pattern as the aero widget, but every row here uses the
        /// scalar template.
        /// </summary>
        internal void Awake()
        {
            if (_lateralVelocityDebugUI == null)
            {
                _lateralVelocityDebugUI = CreateDynamicsDebugUIValues("Lateral Vel", _valuesRoot.transform);
            }

            if (_longitudinalVelocityDebugUI == null)
            {
                _longitudinalVelocityDebugUI = CreateDynamicsDebugUIValues("Longitudinal Vel", _valuesRoot.transform);
            }

            if (_slipAngleDebugUI == null)
            {
                _slipAngleDebugUI = CreateDynamicsDebugUIValues("Slip Angle", _valuesRoot.transform);
            }

            if (_angularVelocityDebugUI == null)
            {
                _angularVelocityDebugUI = CreateDynamicsDebugUIValues("Angular Vel", _valuesRoot.transform);
            }

            if (_contactLongitudinalVelocityDebugUI == null)
            {
                _contactLongitudinalVelocityDebugUI = CreateDynamicsDebugUIValues("Contact Long. Vel", _valuesRoot.transform);
            }

            if (_slipRatioDebugUI == null)
            {
                _slipRatioDebugUI = CreateDynamicsDebugUIValues("Slip Ratio", _valuesRoot.transform);
            }

            if (_resistantTorqueRatioDebugUI == null)
            {
                _resistantTorqueRatioDebugUI = CreateDynamicsDebugUIValues("Resistant Torque Ratio", _valuesRoot.transform);
            }
        }

        /// <summary>
        /// Unlike the axle widget, velocities and slip angle are displayed without unit conversion;
        /// the joint constraint motion is handed to the nested widget last.
        /// </summary>
        internal void SetValues(ContactPatchMotion contactPatchMotion)
        {
            _lateralVelocityDebugUI.SetValue(contactPatchMotion.LateralVelocity);
            _longitudinalVelocityDebugUI.SetValue(contactPatchMotion.LongitudinalVelocity);
            _slipAngleDebugUI.SetValue(contactPatchMotion.SlipAngle);
            _angularVelocityDebugUI.SetValue(contactPatchMotion.AngularVelocity);
            _contactLongitudinalVelocityDebugUI.SetValue(contactPatchMotion.ContactLongitudinalVelocity);
            _slipRatioDebugUI.SetValue(contactPatchMotion.SlipRatio);
            _resistantTorqueRatioDebugUI.SetValue(contactPatchMotion.ResistantTorqueRatio);
            _jointConstraintDebugUI.SetValues(contactPatchMotion.JointConstraintMotion);
        }
    }

    public class EngineDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private DynamicsDebugUIValues _position;

        [SerializeField]
        private DynamicsDebugUIValues _velocity;

        [SerializeField]
        private DynamicsDebugUIValues _torque;

        [SerializeField]
        private DynamicsDebugUIValues _rpm;

        /// <summary>
        /// The velocity comes from the general Motion and the other three values from EngineMotion,
        /// so callers must pass both.
        /// </summary>
        internal void SetValues(Motion motion, EngineMotion engineMotion)
        {
            _position.SetValue(engineMotion.Position);
            _velocity.SetValue(motion.EngineVelocity);
            _torque.SetValue(engineMotion.Torque);
            _rpm.SetValue(engineMotion.Rpm);
        }
    }

    /// <summary>
    /// Flag grid with one boolean row per DynamicsFlag name, split over two columns.
    /// </summary>
    public class FlagsDataUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private GameObject _columnLeft;

        [SerializeField]
        private GameObject _columnRight;

        /// <summary>
        /// Row i belongs to the i-th name returned by Enum.GetNames, in that order.
        /// </summary>
        private System.Collections.Generic.List<DynamicsDebugUIValues> _dynamicsDebugUIValues = new System.Collections.Generic.List<DynamicsDebugUIValues>();

        private string[] _enumNames;

        internal void Awake()
        {
            _enumNames = System.Enum.GetNames(typeof(DynamicsFlag));
            int NumNames = _enumNames.Length;
            for (int i = 0; i < NumNames; ++i)
            {
                Transform parent = _columnLeft.transform;
                // The first NumNames/2 names go to the left column and the rest to the right. With
                // 7 names, indices 0 to 2 go left and 3 to 6 go right, so the right column takes
                // the extra row.
                if (i >= NumNames / 2)
                {
                    parent = _columnRight.transform;
                }

                DynamicsDebugUIValues dynamicsDebugUIValues = CreateDynamicsDebugUIValues(_enumNames[i], parent);
                _dynamicsDebugUIValues.Add(dynamicsDebugUIValues);
                // Each row starts as false until SetValues runs.
                dynamicsDebugUIValues.SetValue(false);
            }
        }

        internal void SetValues(FlagsMotion motion)
        {
            // Does nothing until Awake has read the enum names and built the rows.
            if (_enumNames != null)
            {
                // The mask starts at 1 and doubles with each index, so row i tests bit i: row 0
                // tests 1 and row 3 tests 8. Each flag name's position in GetNames must therefore
                // match the bit it stands for.
                ulong currentFlagValue = 1UL;
                for (int i = 0; i < _enumNames.Length; ++i)
                {
                    if (i > 0)
                    {
                        currentFlagValue <<= 1;
                    }

                    _dynamicsDebugUIValues[i].SetValue(motion.Flags.GetBit(currentFlagValue));
                }
            }
        }
    }

    public class GearboxDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private DynamicsDebugUIValues _gearboxRatioId;

        /// <summary>
        /// Shows the gearbox ratio id from the general Motion as text.
        /// </summary>
        internal void SetValues(Motion motion)
        {
            _gearboxRatioId.SetValue(motion.GearBoxRatioId.ToString());
        }
    }

    /// <summary>
    /// Base for every widget here: it holds the two row prefabs and clones them on request.
    /// </summary>
    public abstract class IDebugUIMechanism : MonoBehaviour
    {
        [SerializeField]
        private DynamicsDebugUIValues _prefabTemplate;

        [SerializeField]
        private DynamicsDebugUIValues _prefabTemplateVector3;

        protected DynamicsDebugUIValues CreateDynamicsDebugUIValues(string name, Transform parent)
        {
            return CreateDynamicsDebugUIValues(_prefabTemplate, name, parent);
        }

        protected DynamicsDebugUIValues CreateDynamicsDebugUIValuesVector3(string name, Transform parent)
        {
            return CreateDynamicsDebugUIValues(_prefabTemplateVector3, name, parent);
        }

        /// <summary>
        /// Each created row is a new instance of the chosen template, parented under parent and
        /// titled with name.
        /// </summary>
        private DynamicsDebugUIValues CreateDynamicsDebugUIValues(DynamicsDebugUIValues prefabTemplate, string name, Transform parent)
        {
            var instance = Instantiate(prefabTemplate, parent);
            instance.SetTitle(name);
            return instance;
        }
    }

    /// <summary>
    /// Input widget: six inspector-assigned rows copied straight from InputControllerMotion,
    /// covering the four pedal and handbrake positions and the steering position and velocity.
    /// </summary>
    public class InputControllerDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private DynamicsDebugUIValues _enginePosition;

        [SerializeField]
        private DynamicsDebugUIValues _clutchPosition;

        [SerializeField]
        private DynamicsDebugUIValues _brakingPosition;

        [SerializeField]
        private DynamicsDebugUIValues _handbrakingPosition;

        [SerializeField]
        private DynamicsDebugUIValues _steeringPosition;

        [SerializeField]
        private DynamicsDebugUIValues _steeringVelocity;

        internal void SetValues(InputControllerMotion inputControllerMotion)
        {
            _enginePosition.SetValue(inputControllerMotion.EngineControlPedalPosition);
            _clutchPosition.SetValue(inputControllerMotion.ClutchControlPedalPosition);
            _brakingPosition.SetValue(inputControllerMotion.BrakingControlPedalPosition);
            _handbrakingPosition.SetValue(inputControllerMotion.BrakingControlHandbrakePosition);
            _steeringPosition.SetValue(inputControllerMotion.SteeringControlPosition);
            _steeringVelocity.SetValue(inputControllerMotion.SteeringControlVelocity);
        }
    }

    /// <summary>
    /// Joint constraint widget; anchor, vector and velocity use the vector overload with 1.0f, and
    /// the others are single values. All ten rows must be assigned in the inspector.
    /// </summary>
    public class JointConstraintDebugUI : IDebugUIMechanism
    {
        [SerializeField]
        private DynamicsDebugUIValues _isValidDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _firstAnchorDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _bouncinessCoefficientDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _vectorDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _distanceOffsetDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _velocityOffsetDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _maxImpulseDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _impulseNormDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _impulseErrorNormDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _velocityDebugUI;

        internal void SetValues(JointConstraintMotion jointConstraintMotion)
        {
            _isValidDebugUI.SetValue(jointConstraintMotion.IsValid);
            _firstAnchorDebugUI.SetValue(jointConstraintMotion.FirstAnchor, 1.0f);
            _bouncinessCoefficientDebugUI.SetValue(jointConstraintMotion.BouncinessCoefficient);
            _vectorDebugUI.SetValue(jointConstraintMotion.Vector, 1.0f);
            _distanceOffsetDebugUI.SetValue(jointConstraintMotion.DistanceOffset);
            _velocityOffsetDebugUI.SetValue(jointConstraintMotion.VelocityOffset);
            _maxImpulseDebugUI.SetValue(jointConstraintMotion.MaxImpulse);
            _impulseNormDebugUI.SetValue(jointConstraintMotion.ImpulseNorm);
            _impulseErrorNormDebugUI.SetValue(jointConstraintMotion.ImpulseErrorNorm);
            _velocityDebugUI.SetValue(jointConstraintMotion.Velocity, 1.0f);
        }
    }

    public class MaterialDataUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private DynamicsDebugUIValues _materialCategoryDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _materialTypeDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _isGroundDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _isOnRoadSideDebugUI;

        /// <summary>
        /// Every value is shown through ToString; the material type row displays the MaterialGUID.
        /// </summary>
        internal void SetValues(MaterialDataMotion materialDataMotion)
        {
            _materialCategoryDebugUI.SetValue(materialDataMotion.MaterialCategory.ToString());
            _materialTypeDebugUI.SetValue(materialDataMotion.MaterialGUID.ToString());
            _isGroundDebugUI.SetValue(materialDataMotion.IsGround.ToString());
            _isOnRoadSideDebugUI.SetValue(materialDataMotion.IsOnRoadSide.ToString());
        }
    }

    /// <summary>
    /// Network widget that uses the same creation-if-null rows under _valuesRoot as the aero
    /// widget.
    /// </summary>
    public class NetworkDebugUI : IDebugUIMechanism
    {
        [SerializeField]
        private GameObject _valuesRoot;

        [SerializeField]
        private DynamicsDebugUIValues _latencyMsDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _timeSinceReceivedMessage;

        [SerializeField]
        private DynamicsDebugUIValues _interpolationIdDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _extrapolationIdDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _fixedTimeAheadDebugUI;

        [SerializeField]
        private DynamicsDebugUIValues _durationWithoutCollisionDebugUI;

        internal void Awake()
        {
            if (_latencyMsDebugUI == null)
            {
                _latencyMsDebugUI = CreateDynamicsDebugUIValues("LatencyMs", _valuesRoot.transform);
            }

            if (_timeSinceReceivedMessage == null)
            {
                _timeSinceReceivedMessage = CreateDynamicsDebugUIValues("TimeSinceReceivedMessage", _valuesRoot.transform);
            }

            if (_interpolationIdDebugUI == null)
            {
                _interpolationIdDebugUI = CreateDynamicsDebugUIValues("InterpolationId", _valuesRoot.transform);
            }

            if (_extrapolationIdDebugUI == null)
            {
                _extrapolationIdDebugUI = CreateDynamicsDebugUIValues("ExtrapolationId", _valuesRoot.transform);
            }

            if (_fixedTimeAheadDebugUI == null)
            {
                _fixedTimeAheadDebugUI = CreateDynamicsDebugUIValues("FixedTimeAhead", _valuesRoot.transform);
            }

            if (_durationWithoutCollisionDebugUI == null)
            {
                _durationWithoutCollisionDebugUI = CreateDynamicsDebugUIValues("DurationWithoutCollision", _valuesRoot.transform);
            }
        }

        /// <summary>
        /// All six values are written as received, with no unit conversion.
        /// </summary>
        internal void SetValues(NetworkMotion networkMotion)
        {
            _latencyMsDebugUI.SetValue(networkMotion.LatencyMs);
            _timeSinceReceivedMessage.SetValue(networkMotion.TimeSinceReceivedMessage);
            _interpolationIdDebugUI.SetValue(networkMotion.InterpolationId);
            _extrapolationIdDebugUI.SetValue(networkMotion.ExtrapolationId);
            _fixedTimeAheadDebugUI.SetValue(networkMotion.FixedTimeAhead);
            _durationWithoutCollisionDebugUI.SetValue(networkMotion.DurationWithoutCollision);
        }
    }

    /// <summary>
    /// Shaft anchor widget: inertia, ratio and velocity are copied unchanged into rows that must be
    /// assigned in the inspector.
    /// </summary>
    public class ShaftAnchorDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        private DynamicsDebugUIValues _inertia;

        [SerializeField]
        private DynamicsDebugUIValues _ratio;

        [SerializeField]
        private DynamicsDebugUIValues _velocity;

        internal void SetValues(ShaftAnchorMotion shaftAnchorMotion)
        {
            _inertia.SetValue(shaftAnchorMotion.Inertia);
            _ratio.SetValue(shaftAnchorMotion.Ratio);
            _velocity.SetValue(shaftAnchorMotion.Velocity);
        }
    }
}
