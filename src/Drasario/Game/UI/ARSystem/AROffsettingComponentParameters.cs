/*
 * Inspector asset that holds the distance band, the two end offsets and the easing curve that
 * AROffsettingComponent reads each update to choose an element's position offset.
 */
using Drasario.Common;
using Drasario.Common.Tools;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    [UseVisualElements]
    public class AROffsettingComponentParameters : ScriptableObject {
        [SerializeField]
        private Distance _minOffsetDistance = Distance.FromMeters(10f);
        [SerializeField]
        private Distance _maxOffsetDistance = Distance.FromMeters(100f);
        [SerializeField]
        private Vector3 _minOffset = Vector3.zero;
        [SerializeField]
        private Vector3 _maxOffset = Vector3.zero;
        [SerializeField, AnimationCurveBuilder]
        private AnimationCurve _offsetCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        public Distance MinOffsetDistance => _minOffsetDistance;
        public Distance MaxOffsetDistance => _maxOffsetDistance;
        public Vector3 MinOffset => _minOffset;
        public Vector3 MaxOffset => _maxOffset;
        public AnimationCurve OffsetCurve => _offsetCurve;
    }
}
