/*
 * Holds the tunable parameters of a vehicle's aerodynamic wake: length and width limits with their
 * scale factors, and three drag-reduction curves. The serialized fields carry the authored values.
 * Each managed AnimationCurve has a NativeCurve twin that is not serialized. CreateNativeCurves
 * builds the twins from the current curves and OnPreRemove disposes them, so the twins are built
 * once the managed curves hold their final keys and released with OnPreRemove. Clone copies
 * another instance's state into this one.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Vehicle
{
    public class AeroWakeData : IData
    {
        [DtdSerializeField]
        private bool _isActive;
        [DtdSerializeField]
        private float _minLength = 10f;
        [DtdSerializeField]
        private float _maxLength = 100f;
        [DtdSerializeField]
        private float _minWidth = 3f;
        [DtdSerializeField]
        private float _maxWidth = 6f;
        [DtdSerializeField]
        private float _lengthScaleFactor = 0.35f;
        [DtdSerializeField]
        private float _widthScaleFactor = 0.02f;
        [DtdSerializeField]
        private AnimationCurve _maxDragReductionPercentageCurve = new AnimationCurve();
        [DtdSerializeField]
        private AnimationCurve _dragReductionLongRatioCurve = new AnimationCurve();
        [DtdSerializeField]
        private AnimationCurve _dragReductionLatRatioCurve = new AnimationCurve();
        /// <summary>
        /// These native twins of the three curves above are never serialized; they get their values
        /// only from CreateNativeCurves or from Clone.
        /// </summary>
        private NativeCurve _maxDragReductionPercentageCurveNative;
        private NativeCurve _dragReductionLongRatioCurveNative;
        private NativeCurve _dragReductionLatRatioCurveNative;
        public bool IsActive => _isActive;
        public float MinLength => _minLength;
        public float MaxLength => _maxLength;
        public float MinWidth => _minWidth;
        public float MaxWidth => _maxWidth;
        public float LengthScaleFactor => _lengthScaleFactor;
        public float WidthScaleFactor => _widthScaleFactor;
        public AnimationCurve MaxDragReductionPercentageCurve => _maxDragReductionPercentageCurve;
        public AnimationCurve DragReductionLongRatioCurve => _dragReductionLongRatioCurve;
        public AnimationCurve DragReductionLatRatioCurve => _dragReductionLatRatioCurve;
        public NativeCurve MaxDragReductionPercentageCurveNative => _maxDragReductionPercentageCurveNative;
        public NativeCurve DragReductionLongRatioCurveNative => _dragReductionLongRatioCurveNative;
        public NativeCurve DragReductionLatRatioCurveNative => _dragReductionLatRatioCurveNative;

        /// <summary>
        /// Each default curve gets two keys with equal values and zero tangents, so it evaluates
        /// flat: 100 over inputs 0 to 500 for the maximum percentage, 1 over 0 to 1 for the
        /// longitudinal ratio, and 1 over -1 to 1 for the lateral ratio.
        /// </summary>
        public AeroWakeData()
        {
            _isActive = false;
            _minLength = 10f;
            _maxLength = 100f;
            _minWidth = 3f;
            _maxWidth = 6f;
            _lengthScaleFactor = 0.35f;
            _widthScaleFactor = 0.02f;
            _maxDragReductionPercentageCurve.AddKey(new Keyframe(0f, 100f, 0f, 0f));
            _maxDragReductionPercentageCurve.AddKey(new Keyframe(500f, 100f, 0f, 0f));
            _dragReductionLongRatioCurve.AddKey(new Keyframe(0f, 1f, 0f, 0f));
            _dragReductionLongRatioCurve.AddKey(new Keyframe(1f, 1f, 0f, 0f));
            _dragReductionLatRatioCurve.AddKey(new Keyframe(-1f, 1f, 0f, 0f));
            _dragReductionLatRatioCurve.AddKey(new Keyframe(1f, 1f, 0f, 0f));
        }

        /// <summary>
        /// data must be an AeroWakeData: for any other type the as cast gives null, and the first
        /// field read then throws NullReferenceException. The managed curves are rebuilt from the
        /// source's keys array, which AnimationCurve.keys returns as a copy, so later key edits on
        /// one instance don't reach the other. The native curve fields are assigned from the source
        /// rather than rebuilt from the copied keys.
        /// </summary>
        public void Clone(IData data)
        {
            AeroWakeData wakeData = data as AeroWakeData;
            _isActive = wakeData._isActive;
            _minLength = wakeData._minLength;
            _maxLength = wakeData._maxLength;
            _minWidth = wakeData._minWidth;
            _maxWidth = wakeData._maxWidth;
            _lengthScaleFactor = wakeData._lengthScaleFactor;
            _widthScaleFactor = wakeData._widthScaleFactor;
            _maxDragReductionPercentageCurve = new AnimationCurve(wakeData._maxDragReductionPercentageCurve.keys);
            _dragReductionLongRatioCurve = new AnimationCurve(wakeData._dragReductionLongRatioCurve.keys);
            _dragReductionLatRatioCurve = new AnimationCurve(wakeData._dragReductionLatRatioCurve.keys);
            _maxDragReductionPercentageCurveNative = wakeData._maxDragReductionPercentageCurveNative;
            _dragReductionLongRatioCurveNative = wakeData._dragReductionLongRatioCurveNative;
            _dragReductionLatRatioCurveNative = wakeData._dragReductionLatRatioCurveNative;
        }

        /// <summary>
        /// Builds each native twin from its managed curve as it stands at the time of the call,
        /// passing 0f as the second argument to all three; OnPreRemove is the matching release.
        /// </summary>
        public void CreateNativeCurves()
        {
            _maxDragReductionPercentageCurveNative.CreateNewNativeCurve(_maxDragReductionPercentageCurve, 0f);
            _dragReductionLongRatioCurveNative.CreateNewNativeCurve(_dragReductionLongRatioCurve, 0f);
            _dragReductionLatRatioCurveNative.CreateNewNativeCurve(_dragReductionLatRatioCurve, 0f);
        }

        /// <summary>
        /// Releases the three native curves in the same order in which CreateNativeCurves builds
        /// them.
        /// </summary>
        internal void OnPreRemove()
        {
            _maxDragReductionPercentageCurveNative.Dispose();
            _dragReductionLongRatioCurveNative.Dispose();
            _dragReductionLatRatioCurveNative.Dispose();
        }
    }
}
