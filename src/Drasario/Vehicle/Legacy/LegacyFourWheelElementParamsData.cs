/*
 * Stores aero tuning values for a four-wheel element at the level held in Level: a damping curve
 * in kilograms and four scale factors. It also has three coefficient scales hidden in the
 * inspector with default 1. Clone copies the curve and the four visible scales, either from
 * another instance of this type after the base class's own copy, or from a
 * FourWheelElementParamsData, in which case Level is assigned directly. CreateNativeCurves builds
 * a native curve from the managed curve, exposed through AeroDampingInKgCurveNative, and Dispose
 * releases what it built.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using AnimationCurve = UnityEngine.AnimationCurve;


namespace Drasario.Vehicle.Legacy
{
    public class LegacyFourWheelElementParamsData : IParamsData<LegacyFourWheelElementParamsData>
    {
        // Default value
        [HideInInspector]
        [DtdSerializeField]
        DtdObscuredFloat _liftCoefficientScale = 1f;


        // Default value
        [HideInInspector]
        [DtdSerializeField]
        DtdObscuredFloat _dragCoefficientScale = 1f;


        // Default value
        [HideInInspector]
        [DtdSerializeField]
        DtdObscuredFloat _sideForceCoefficientScale = 1f;


        [DtdSerializeField]
        AnimationCurve _aeroDampingInKgCurve = new AnimationCurve(new Keyframe[] { new Keyframe(0, 1), new Keyframe(1, 1) }); // In KG

        /// <summary>
        /// Filled from _aeroDampingInKgCurve by CreateNativeCurves and released by Dispose.
        /// </summary>
        private NativeCurve _aeroDampingInKgCurveNative;
        public NativeCurve AeroDampingInKgCurveNative { get { return _aeroDampingInKgCurveNative; } }

        [DtdSerializeField]
        DtdObscuredFloat _aeroDampingScale = 1f;


        [DtdSerializeField]
        DtdObscuredFloat _aeroLateralDampingScale = 1f;


        [DtdSerializeField]
        DtdObscuredFloat _aeroLoadScale = 1f;


        [DtdSerializeField]
        DtdObscuredFloat _aeroGroundLoadScale = 1f;

        public float AeroDampingScale
        {
            get
            {
                return _aeroDampingScale;
            }
        }


        public float AeroLateralDampingScale
        {
            get
            {
                return _aeroLateralDampingScale;
            }
        }
        

        public float AeroLoadScale
        {
            get
            {
                return _aeroLoadScale;
            }
        }


        public float AeroGroundLoadScale
        {
            get
            {
                return _aeroGroundLoadScale;
            }
        }

        /// <summary>
        /// Runs the base copy first, then replaces the curve with a new one built from the source's
        /// keys and copies the four scale fields. The three hidden coefficient scales keep their
        /// current values.
        /// </summary>
        public override void Clone(LegacyFourWheelElementParamsData data)
        {
            base.Clone(data);
            _aeroDampingInKgCurve = new AnimationCurve(data._aeroDampingInKgCurve.keys);            
            _aeroDampingScale = data._aeroDampingScale;
            _aeroLateralDampingScale = data._aeroLateralDampingScale;
            _aeroLoadScale = data._aeroLoadScale;
            _aeroGroundLoadScale = data._aeroGroundLoadScale;
        }

        /// <summary>
        /// Copies from FourWheelElementParamsData through its properties. It sets Level itself
        /// instead of calling a base copy. As in the other Clone, the hidden coefficient scales are
        /// left unchanged.
        /// </summary>
        public void Clone(FourWheelElementParamsData data)
        {
            Level = data.Level;
            _aeroDampingInKgCurve = new AnimationCurve(data.AeroDampingInKgCurve.keys);
            _aeroDampingScale = data.AeroDampingScale;
            _aeroLateralDampingScale = data.AeroLateralDampingScale;
            _aeroLoadScale = data.AeroLoadScale;
            _aeroGroundLoadScale = data.AeroGroundLoadScale;
        }

        /// <summary>
        /// Does nothing after deserialization. The native curve is built only when
        /// CreateNativeCurves is called.
        /// </summary>
        public override void OnPostDeserialize()
        {
        }

        public override void CreateNativeCurves()
        {
            _aeroDampingInKgCurveNative.CreateNewNativeCurve(_aeroDampingInKgCurve);
        }

        public override void Dispose()
        {
            _aeroDampingInKgCurveNative.Dispose();
        }
    }
}
