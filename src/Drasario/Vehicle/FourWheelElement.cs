/*
 * Holds the serialized setup of a four-wheel vehicle body: per-axle hub data, wheelbase,
 * front/rear load split, aerodynamic coefficients and curves, and a container of parameter sets
 * blended by level. Managed AnimationCurves are what gets serialized; each has a NativeCurve twin
 * that CreateNativeCurves builds and OnPreRemove disposes, so those two calls bracket the lifetime
 * of the native data. Clone deep-copies the managed curves and axle entries but shares native
 * curve handles with the source. The container's Compute methods look up two parameter sets for a
 * level and linearly interpolate one aero scale between them.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using Drasario.Common;
using Unity.Burst.Intrinsics;
using Unity.Mathematics;
using System.Runtime.CompilerServices;
using UnityEngine.Scripting;
using Drasario.Physics.Dynamics;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Drasario.DOTS;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Each IData method below also forwards to every axle entry and to the params container, so
    /// nested data is copied, post-processed, allocated and released together with this object.
    /// </summary>
    public class FourWheelElementData : IData
    {
        /// <summary>
        /// Divides the rear wheel radius by the front one, e.g. rear 0.36 and front 0.30 give 1.2;
        /// a zero front radius yields infinity or NaN, since this is float division.
        /// </summary>
        internal float ComputeOutputVelocityRatioBetweenAxle() => GetAxleData(FourWheelAxle.Rear).WheelData.Radius / GetAxleData(FourWheelAxle.Front).WheelData.Radius;

        #region Constructors

        /// <summary>
        /// Field initializers run before this body, so the list starts empty and the loop appends
        /// one AxleHubMechanismData per index; the null check replaces any missing entry, leaving
        /// Constants.NbWheelsInAxle non-null entries.
        /// </summary>
        public FourWheelElementData()
        {
            for (int i = 0; i < Constants.NbWheelsInAxle; ++i) 
            {
                if (_axleDataArray.Count <= i)
                {
                    _axleDataArray.Add(new AxleHubMechanismData());
                }
                else if (_axleDataArray[i] == null)
                {
                    _axleDataArray[i] = new AxleHubMechanismData();
                }
            }
        }

        #endregion

        #region Interface

        /// <summary>
        /// Indexes the list with the enum's integer value and no range check, so an axle value at
        /// or past the list count makes the List indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public AxleHubMechanismData GetAxleData(FourWheelAxle axle)
        {
           return _axleDataArray[(int)axle];
        }

        /// <summary>
        /// Wheelbase is the z distance between the two left hot spots in their local frames, e.g.
        /// front z 1.4 and rear z -1.2 give 2.6. A rear spot ahead of the front gives a negative
        /// value, and the subtraction is only meaningful when both transforms share a parent.
        /// </summary>
        internal void SetWheelBase(Transform frontLeftWheelHotSpot, Transform rearLeftWheelHotSpot)
        {
            _wheelBase = frontLeftWheelHotSpot.localPosition.z - rearLeftWheelHotSpot.localPosition.z;
        }

        /// <summary>
        /// Splits load between axles from one stored ratio: the front gets it and the rear the
        /// remainder, so 0.6 yields 0.6 front and 0.4 rear. Any other axle value logs an error and
        /// returns 1.0.
        /// </summary>
        internal float ComputeLoadBalancingRatio(FourWheelAxle axle) 
        {
            switch (axle)
            {
                case FourWheelAxle.Front:
                    return _loadBalancingRatio;
                case FourWheelAxle.Rear:
                    return 1.0f - _loadBalancingRatio;
                default:
                    IDrasarioLogger.LogError<VehicleRuntimeTags.FourWheelElementData>($"Unknown drive mode {axle.ToString()}");
                    return 1.0f;
            }
        }

        #endregion

        #region Accessors

        /// <summary>
        /// Read-only views of the serialized fields; the Native getters return whatever
        /// CreateNativeCurves last built into the matching field.
        /// </summary>
        public bool UseSuspensionStops => _useSuspensionStops;
        /// <summary>
        /// Returns the live list, not a copy, so changes made through it alter this object's axle
        /// data.
        /// </summary>
        public List<AxleHubMechanismData> AxleDataArray => _axleDataArray;
        public float WheelBase => _wheelBase;
        public float LoadBalancingRatio => _loadBalancingRatio;
        public float CenterOfMassLocalOffsetY => _centerOfMassLocalOffsetY;
        public AeroWakeData AeroWakeData => _aeroWakeData;
        public float AeroLoadBalance => _aeroLoadBalance;
        public AnimationCurve AeroLateralDampingInKgCurve => _aeroLateralDampingInKgCurve;
        public AnimationCurve AeroLoadInKgCurve => _aeroLoadInKgCurve;
        public AnimationCurve AeroGroundLoadInKgCurve => _aeroGroundLoadInKgCurve;
        public NativeCurve AeroLateralDampingInKgCurveNative => _aeroLateralDampingInKgCurveNative;
        public NativeCurve AeroLoadInKgCurveNative => _aeroLoadInKgCurveNative;
        public NativeCurve AeroGroundLoadInKgCurveNative => _aeroGroundLoadInKgCurveNative;
        public AnimationCurve ResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve => _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve;
        public AnimationCurve ResistantTorqueCoefficientAgainstAbsSlipRatioCurve => _resistantTorqueCoefficientAgainstAbsSlipRatioCurve;
        public NativeCurve ResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurveNative => _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurveNative;
        public NativeCurve ResistantTorqueCoefficientAgainstAbsSlipRatioCurveNative => _resistantTorqueCoefficientAgainstAbsSlipRatioCurveNative;

        public FourWheelElementParamsDataContainer ParamsDataContainer => _paramsDataContainer;

        #endregion

        #region Private fields

        [DtdSerializeField] bool _useSuspensionStops = false;
        /// <summary>
        /// The argument sets capacity only; the list is still empty here and the constructor fills
        /// it.
        /// </summary>
        [DtdSerializeField] List<AxleHubMechanismData> _axleDataArray = new List<AxleHubMechanismData>(Constants.NbWheelsInAxle);
        [DtdSerializeField] float _wheelBase;
        /// <summary>
        /// Front-axle share of the load; ComputeLoadBalancingRatio derives the rear share as its
        /// complement.
        /// </summary>
        [DtdSerializeField] float _loadBalancingRatio = 0.5f;
        [DtdSerializeField] float _centerOfMassLocalOffsetY;
        /// <summary>
        /// These hidden aero coefficients are serialized and copied by Clone but have no accessor
        /// in this class.
        /// </summary>
        [HideInInspector]
        [DtdSerializeField] float _frontalReferenceAera;
        [HideInInspector]
        [DtdSerializeField] float _dragCoefficient;
        [HideInInspector]
        [DtdSerializeField] float _sideForceCoefficient;
        [HideInInspector]
        [DtdSerializeField] float _centerOfPressureLocalOffsetY;
        [HideInInspector]
        [DtdSerializeField] float _liftCoefficient;
        [HideInInspector]
        [DtdSerializeField] float _groundEffectProportion;
        [DtdSerializeField] float _aeroLoadBalance = 0.5f;
        /// <summary>
        /// Managed curves are serialized and edited; their NativeCurve twins below carry no
        /// serialization attribute and are filled from them by CreateNativeCurves.
        /// </summary>
        [DtdSerializeField] AnimationCurve _aeroLateralDampingInKgCurve = new AnimationCurve();
        [DtdSerializeField] AnimationCurve _aeroLoadInKgCurve = new AnimationCurve();
        [DtdSerializeField] AnimationCurve _aeroGroundLoadInKgCurve = new AnimationCurve();
        NativeCurve _aeroLateralDampingInKgCurveNative;
        NativeCurve _aeroLoadInKgCurveNative;
        NativeCurve _aeroGroundLoadInKgCurveNative;
        /// <summary>
        /// Same managed/native pairing as the aero curves above, for the resistant-torque
        /// coefficient curves.
        /// </summary>
        [DtdSerializeField] AnimationCurve _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = new AnimationCurve();
        [DtdSerializeField] AnimationCurve _resistantTorqueCoefficientAgainstAbsSlipRatioCurve = new AnimationCurve();
        NativeCurve _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurveNative;
        NativeCurve _resistantTorqueCoefficientAgainstAbsSlipRatioCurveNative;
        [DtdSerializeField] AeroWakeData _aeroWakeData = new AeroWakeData();
        [HideInInspector]
        [DtdSerializeField] FourWheelElementParamsData _startParamsData = new FourWheelElementParamsData();
        [HideInInspector]
        [DtdSerializeField] FourWheelElementParamsData _endParamsData = new FourWheelElementParamsData();
        [DtdSerializeField] FourWheelElementParamsDataContainer _paramsDataContainer = new FourWheelElementParamsDataContainer();

        #endregion

        #region IData

        /// <summary>
        /// Copies another FourWheelElementData into this one. The as cast yields null for any other
        /// type, and the first field read then throws NullReferenceException.
        /// </summary>
        public void Clone(IData data)
        {
            var srcData = data as FourWheelElementData;
            _useSuspensionStops = srcData._useSuspensionStops;
            for (int i = 0; i < Constants.NbWheelsInAxle; ++i)
            {
                if (i < srcData._axleDataArray.Count)
                {
                    // A fresh AxleHubMechanismData filled from the source entry replaces or
                    // extends this list, so the two objects do not share the axle instance at that
                    // index.
                    var axleData = new AxleHubMechanismData();
                    axleData.Clone(srcData._axleDataArray[i]);
                    if (i < _axleDataArray.Count)
                    {
                        _axleDataArray[i] = axleData;
                    }
                    else
                    {
                        _axleDataArray.Add(axleData);
                    }
                }
                else if (i < _axleDataArray.Count)
                {
                    _axleDataArray.RemoveAt(i);
                }
            }
            _wheelBase = srcData._wheelBase;
            _loadBalancingRatio = srcData._loadBalancingRatio;
            _centerOfMassLocalOffsetY = srcData._centerOfMassLocalOffsetY;
            _frontalReferenceAera = srcData._frontalReferenceAera;
            _dragCoefficient = srcData._dragCoefficient;
            _sideForceCoefficient = srcData._sideForceCoefficient;
            _centerOfPressureLocalOffsetY = srcData._centerOfPressureLocalOffsetY;
            _liftCoefficient = srcData._liftCoefficient;
            _groundEffectProportion = srcData._groundEffectProportion;
            _aeroLoadBalance = srcData._aeroLoadBalance;
            // Building a new curve from keys gives this object its own curve, since
            // AnimationCurve.keys returns a copy of the keyframe array.
            _aeroLateralDampingInKgCurve = new AnimationCurve(srcData._aeroLateralDampingInKgCurve.keys);
            _aeroLoadInKgCurve = new AnimationCurve(srcData._aeroLoadInKgCurve.keys);
            _aeroGroundLoadInKgCurve = new AnimationCurve(srcData._aeroGroundLoadInKgCurve.keys);
            // NOTE: it is ok to share same reference as these are reallocated in ne CreateXXX methods.
            _aeroLateralDampingInKgCurveNative = srcData._aeroLateralDampingInKgCurveNative;
            _aeroLoadInKgCurveNative = srcData._aeroLoadInKgCurveNative;
            _aeroGroundLoadInKgCurveNative = srcData._aeroGroundLoadInKgCurveNative;
            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = new AnimationCurve(srcData._resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve.keys);
            _resistantTorqueCoefficientAgainstAbsSlipRatioCurve = new AnimationCurve(srcData._resistantTorqueCoefficientAgainstAbsSlipRatioCurve.keys);
            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurveNative = srcData._resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurveNative;
            _resistantTorqueCoefficientAgainstAbsSlipRatioCurveNative = srcData._resistantTorqueCoefficientAgainstAbsSlipRatioCurveNative;
            // The aero wake data and params container are cloned in place into the objects this
            // instance already owns, not replaced.
            _aeroWakeData.Clone(srcData._aeroWakeData);
            _paramsDataContainer.Clone(srcData._paramsDataContainer);
        }

        /// <summary>
        /// Post-deserialization work goes only to the axles and the params container; native curves
        /// are built separately through CreateNativeCurves.
        /// </summary>
        public void OnPostDeserialize()
        {
            foreach(var axleData in _axleDataArray) axleData.OnPostDeserialize();
            _paramsDataContainer.OnPostDeserialize();
        }

        /// <summary>
        /// Disposes in the same owner order that CreateNativeCurves allocates: axles, params
        /// container, the five native curves of this class, then the aero wake data.
        /// </summary>
        public void OnPreRemove()
        {
            foreach(var axleData in _axleDataArray) axleData.OnPreRemove();
            _paramsDataContainer.OnPreRemove();
            _aeroLateralDampingInKgCurveNative.Dispose();
            _aeroLoadInKgCurveNative.Dispose();
            _aeroGroundLoadInKgCurveNative.Dispose();
            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurveNative.Dispose();
            _resistantTorqueCoefficientAgainstAbsSlipRatioCurveNative.Dispose();
            _aeroWakeData.OnPreRemove();
        }

        /// <summary>
        /// Builds each native curve from its managed counterpart; every allocation made here is
        /// released by the matching Dispose call in OnPreRemove.
        /// </summary>
        public void CreateNativeCurves()
        {
            foreach(var axleData in _axleDataArray) axleData.CreateNativeCurves();
            _paramsDataContainer.CreateNativeCurves();
            _aeroLateralDampingInKgCurveNative.CreateNewNativeCurve(_aeroLateralDampingInKgCurve);
            _aeroLoadInKgCurveNative.CreateNewNativeCurve(_aeroLoadInKgCurve);
            _aeroGroundLoadInKgCurveNative.CreateNewNativeCurve(_aeroGroundLoadInKgCurve);
            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurveNative.CreateNewNativeCurve(_resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve);
            _resistantTorqueCoefficientAgainstAbsSlipRatioCurveNative.CreateNewNativeCurve(_resistantTorqueCoefficientAgainstAbsSlipRatioCurve);
            _aeroWakeData.CreateNativeCurves();
        }

        #endregion
    }
    #region FourWheelElementParamsData

    /// <summary>
    /// Describes a fourwheel parameters data.
    /// </summary>
    public class FourWheelElementParamsData : IParamsData<FourWheelElementParamsData>
    {
        // Fields

        [HideInInspector]
        [DtdSerializeField] DtdObscuredFloat _liftCoefficientScale = 1.0f;
        /// <summary>
        /// Obscured floats are assigned from and returned as plain floats through that type's
        /// conversions; every scale starts at 1.0.
        /// </summary>
        [HideInInspector]
        [DtdSerializeField] DtdObscuredFloat _dragCoefficientScale = 1.0f;
        [HideInInspector]
        [DtdSerializeField] DtdObscuredFloat _sideForceCoefficientScale = 1.0f;
        /// <summary>
        /// The default curve is flat at 1.0 between keys 0 and 1.
        /// </summary>
        [DtdSerializeField]
        AnimationCurve _aeroDampingInKgCurve = new AnimationCurve(new Keyframe(0.0f, 1.0f), new Keyframe(1.0f, 1.0f));
        /// <summary>
        /// Not serialized; rebuilt from the managed curve by CreateNativeCurves, including at the
        /// end of Clone.
        /// </summary>
        NativeCurve _aeroDampingInKgCurveNative;
        [DtdSerializeField]
        DtdObscuredFloat _aeroDampingScale = 1.0f;
        [DtdSerializeField]
        DtdObscuredFloat _aeroLateralDampingScale = 1.0f;
        [DtdSerializeField]
        DtdObscuredFloat _aeroLoadScale = 1.0f;
        [DtdSerializeField]
        DtdObscuredFloat _aeroGroundLoadScale = 1.0f;

        // Accessors

        /// <summary>
        /// Gets the <see cref="AeroDampingInKgCurve"/>.
        /// </summary>
        public AnimationCurve AeroDampingInKgCurve => _aeroDampingInKgCurve;
        /// <summary>
        /// Gets the <see cref="AeroDampingInKgCurve"/> as a NativeCurve.
        /// </summary>
        public NativeCurve AeroDampingInKgCurveNative => _aeroDampingInKgCurveNative;
        /// <summary>
        /// Gets the <see cref="AeroDampingScale"/>.
        /// </summary>
        public float AeroDampingScale => _aeroDampingScale;
        /// <summary>
        /// Gets the <see cref="AeroLateralDampingScale"/>.
        /// </summary>
        public float AeroLateralDampingScale => _aeroLateralDampingScale;
        /// <summary>
        /// Gets the <see cref="AeroLoadScale"/>.
        /// </summary>
        public float AeroLoadScale => _aeroLoadScale;
        /// <summary>
        /// Gets the <see cref="AeroGroundLoadScale"/>.
        /// </summary>
        public float AeroGroundLoadScale => _aeroGroundLoadScale;

        // IParamsData

        /// <inheritdoc cref="IData.Clone(IData)"/>
        public override void Clone(FourWheelElementParamsData data)
        {
            // Base state is copied first, then the damping curve as a fresh key copy and the four
            // aero scales.
            base.Clone(data);
            this._aeroDampingInKgCurve = new AnimationCurve(data._aeroDampingInKgCurve.keys);
            this._aeroDampingScale = data._aeroDampingScale;
            this._aeroLateralDampingScale = data._aeroLateralDampingScale;
            this._aeroLoadScale = data._aeroLoadScale;
            this._aeroGroundLoadScale = data._aeroGroundLoadScale;
            // Allocates a native curve for this instance from the copied keys, so unlike
            // FourWheelElementData.Clone the native handle is not shared with the source.
            CreateNativeCurves();
        }

        /// <inheritdoc cref="IParamsData.OnPostDeserialize()"/>
        public override void OnPostDeserialize()
        {
        }

        public override void CreateNativeCurves()
        {
            _aeroDampingInKgCurveNative.CreateNewNativeCurve(_aeroDampingInKgCurve);
        }

        /// <summary>
        /// Releases the single native curve that CreateNativeCurves allocates.
        /// </summary>
        public override void Dispose()
        {
            _aeroDampingInKgCurveNative.Dispose();
        }
    }

    #endregion

    #region FourWheelElementParamsDataContainer 

    /// <summary>
    /// Describes a container which contains fourwheel parameters data at different ordered RPM level.
    /// </summary>
    /// <remarks>
    /// This definition allow to have differents Fourwheel parameters data depending on the engine speed.
    /// To change alter the engine speed level, set <see cref="Object.RpmLevel"/> property.
    /// </remarks>
    public class FourWheelElementParamsDataContainer : ParamsDataContainer<FourWheelElementParamsData>
    {

        /// <summary>
        /// Gives the container the same OnPreRemove entry point as the other nested data,
        /// delegating to the inherited Dispose.
        /// </summary>
        public void OnPreRemove()
        {
            Dispose();
        }

        #region Interface

        /// <summary>
        /// The inherited ComputeIndexAndRatio picks the two parameter sets bracketing the level and
        /// a blend ratio. math.lerp then mixes their damping scales without clamping, e.g. scales
        /// 1.0 and 1.5 with ratio 0.4 give 1.2.
        /// </summary>
        internal float ComputeAeroDampingScale(float level)
        {
            ComputeIndexAndRatio(level, out int startIndex, out int endIndex, out float interpolationRatio);
            return math.lerp(GeParamsData(startIndex).AeroDampingScale, GeParamsData(endIndex).AeroDampingScale, interpolationRatio);
        }

        /// <summary>
        /// Same bracket-and-lerp lookup as ComputeAeroDampingScale, applied to the lateral damping
        /// scale.
        /// </summary>
        internal float ComputeAeroLateralDampingScale(float level)
        {
            ComputeIndexAndRatio(level, out int startIndex, out int endIndex, out float interpolationRatio);
            return math.lerp(GeParamsData(startIndex).AeroLateralDampingScale, GeParamsData(endIndex).AeroLateralDampingScale, interpolationRatio);
        }

        /// <summary>
        /// Same lookup, applied to the aero load scale.
        /// </summary>
        internal float ComputeAeroLoadScale(float level)
        {
            ComputeIndexAndRatio(level, out int startIndex, out int endIndex, out float interpolationRatio);
            return math.lerp(GeParamsData(startIndex).AeroLoadScale, GeParamsData(endIndex).AeroLoadScale, interpolationRatio);
        }

        /// <summary>
        /// Same lookup, applied to the aero ground load scale.
        /// </summary>
        internal float ComputeAeroGroundLoadScale(float level)
        {
            ComputeIndexAndRatio(level, out int startIndex, out int endIndex, out float interpolationRatio);
            return math.lerp(GeParamsData(startIndex).AeroGroundLoadScale, GeParamsData(endIndex).AeroGroundLoadScale, interpolationRatio);
        }

        #endregion
    }

    #endregion
}
