/*
 * Holds the serialized settings for animating one kind of property: an on/off flag, an easing
 * curve, optional delay and duration overrides, a delta as a vector, float or color, per-axis
 * flags, a unit, and a reference object. Apart from IsEnabled, every setting is read-only from
 * code, so values come from the field initializers, the typed constructor or the serialized data.
 */
using System;
using Drasario.Common.Tools;
using UnityEngine;

namespace Drasario.CoreUI.Animation
{
    [Serializable]
    public class AnimatedProperty
    {
        [SerializeField] private bool _isEnabled;
        [SerializeField] private AnimatedPropertyType _type;
        [SerializeField] [AnimationCurveBuilderAttribute] private AnimationCurve _curve = new AnimationCurve();
        [SerializeField] private bool _overrideDelay;
        [SerializeField] private float _overriddenDelay = 1.0f;
        [SerializeField] private bool _overrideDuration;
        [SerializeField] private float _overriddenDuration = 1.0f;
        [SerializeField] private Vector3 _deltaVector = Vector3.zero;
        [SerializeField] private float _deltaValue = 0.0F;
        [SerializeField] private Color _deltaColor = Color.magenta;
        [SerializeField] private bool _affectX = true;
        [SerializeField] private bool _affectY = true;
        [SerializeField] private bool _affectZ = true;
        [SerializeField] private AnimatedPropertyUnit _unit;
        [SerializeField] private bool _useAnchoredPosition;
        [SerializeField] private bool _isRelative;
        [SerializeField] private RectTransform _referenceObject;

        /// <summary>
        /// Keeps only the field initializer defaults: the type is the enum's default value,
        /// relative is off and the delta vector is zero.
        /// </summary>
        public AnimatedProperty() { }

        public AnimatedProperty(AnimatedPropertyType animatedPropertyType)
        {
            _type = animatedPropertyType;
            // Only Position2D, PositionZ and Size start as relative. Every other type starts as
            // absolute.
            _isRelative = (_type == AnimatedPropertyType.Position2D || _type == AnimatedPropertyType.PositionZ || _type == AnimatedPropertyType.Size);
            // Set changes the field in place, so a Scale property starts with a delta of (1, 1,
            // 1). Every other type keeps the zero vector.
            if (_type == AnimatedPropertyType.Scale) _deltaVector.Set(1, 1, 1);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => _isEnabled = value;
        }
        public AnimatedPropertyType Type => _type;
        public AnimationCurve Curve => _curve;
        public bool OverrideDelay => _overrideDelay;
        public bool OverrideDuration => _overrideDuration;
        public float OverriddenDelay => _overriddenDelay;
        public float OverriddenDuration => _overriddenDuration;
        public Vector3 DeltaVector => _deltaVector;
        public float DeltaValue => _deltaValue;
        public Color DeltaColor => _deltaColor;
        public bool AffectX => _affectX;
        public bool AffectY => _affectY;
        public bool AffectZ => _affectZ;
        public AnimatedPropertyUnit Unit => _unit;
        public bool UseAnchoredPosition => _useAnchoredPosition;
        public bool IsRelative => _isRelative;
        public RectTransform ReferenceObject => _referenceObject;

        public void Delete()
        {
            // Only the curve is cleared. The other fields keep their values, and Curve returns
            // null from then on.
            _curve = null;
        }
    }
}
