/*
 * Inspector asset that holds the distance band, the end scales and the easing curve that
 * ARScalingComponent reads each update to size an element.
 */
using Drasario.Common;
using Drasario.Common.Tools;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    [UseVisualElements]
    public class ARScalingComponentParameters : ScriptableObject {
        [SerializeField]
        private Distance _minScaleDistance = Distance.FromMeters(10f);
        [SerializeField]
        private Distance _maxScaleDistance = Distance.FromMeters(100f);
        [SerializeField]
        private float _minScale = 1f;
        [SerializeField]
        private float _maxScale = 10f;
        /// <summary>
        /// This curve shapes the scale blend in ARScalingComponent. The default is linear, so scale
        /// grows evenly from 1 at 10 m to 10 at 100 m.
        /// </summary>
        [SerializeField, AnimationCurveBuilder]
        private AnimationCurve _offsetCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        public Distance MinScaleDistance => _minScaleDistance;
        public Distance MaxScaleDistance => _maxScaleDistance;
        public float MinScale => _minScale;
        public float MaxScale => _maxScale;
        public AnimationCurve OffsetCurve => _offsetCurve;
    }
}
