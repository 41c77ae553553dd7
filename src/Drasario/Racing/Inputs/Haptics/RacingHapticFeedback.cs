/*
 * Serializable settings for one haptic feedback entry, edited in the inspector and exposed through
 * read-only properties. It holds a name, a minimum trigger velocity, a haptic type, a one-shot
 * flag, a duration, a frequency, an intensity curve, a material GUID and a trigger mode. Only the
 * trigger mode can be set from code, through the constructor. Every other field keeps its declared
 * default until serialized data replaces it.
 */
using Drasario.Core.Inputs.Haptics;
using System;
using UnityEngine;

namespace Drasario.Racing.Inputs.Haptics
{
    [Serializable]
    public class RacingHapticFeedback : IHapticFeedback
    {
        //Constants
        public const int MIN_TRIGGER_VELOCITY = 0;
        /// <summary>
        /// Bounds for the trigger velocity setting; this class itself checks _triggerMinVelocity
        /// against neither of them.
        /// </summary>
        public const int MAX_TRIGGER_VELOCITY = 380;
        //End of constants

        //Members
        [SerializeField]
        private string _name = string.Empty;

        [SerializeField]
        private int _triggerMinVelocity = default;

        [SerializeField]
        private HapticTypes _type = HapticTypes.MediumImpact;

        [SerializeField]
        private bool _isOneShot = false;

        [SerializeField]
        private float _duration;

        [SerializeField]
        private float _frequency = 1f;

        [SerializeField]
        private AnimationCurve _intensityCurve;

        [SerializeField]
        private string _materialGUID;

        /// <summary>
        /// The Material default here is replaced in every construction, because the constructor
        /// assigns its argument.
        /// </summary>
        [SerializeField]
        private HapticTriggerMode _triggerMode = HapticTriggerMode.Material;
        //End of members



        //Properties

        public string Name
        {
            get => _name;
        }

        public int TriggerMinVelocity
        {
            get => _triggerMinVelocity;
        }

        public HapticTypes Type
        {
            get => _type;
        }

        public bool IsOneShot
        {
            get => _isOneShot;
        }

        public float Duration
        {
            get => _duration;
        }

        public float Frequency
        {
            get => _frequency;
        }

        public AnimationCurve IntensityCurve
        {
            get => _intensityCurve;
        }

        public string MaterialGUID
        {
            get => _materialGUID;
        }

        public HapticTriggerMode TriggerMode
        {
            get => _triggerMode;
        }

        //End of properties

        public RacingHapticFeedback(HapticTriggerMode triggerMode)
        {
            _triggerMode = triggerMode;
        }
    }
}
