/*
 * ScriptableObject asset that groups the racing haptics settings. It holds one collision feedback
 * created with the Event trigger mode and a list of further feedback entries. It also holds
 * per-platform disable flags for Android and iOS and a list of Android device strings treated as
 * unsupported.
 */
using Drasario.Core.Inputs.Haptics;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Inputs.Haptics
{
    [Serializable]
    public class RacingHapticFeedbackConfiguration : ScriptableObject, IHapticFeedbackConfiguration
    {
        //Members
        [SerializeField]
        private RacingHapticFeedback _collisionHaptic = new RacingHapticFeedback(HapticTriggerMode.Event);

        [SerializeField]
        private List<RacingHapticFeedback> _hapticFeedbacks = new List<RacingHapticFeedback>();

        [SerializeField]
        private bool _disableForAndroid = default;

        [SerializeField]
        private bool _disableForIOS = default;

        [SerializeField]
        private List<string> _androidUnsupportedDevices = new List<string>();
        //End of members



        //Properties

        public RacingHapticFeedback CollisionHaptic
        {
            get => _collisionHaptic;
        }

        /// <summary>
        /// Returns the serialized list itself rather than a copy, so callers that modify it change
        /// the asset's data.
        /// </summary>
        public List<RacingHapticFeedback> HapticFeedbacks
        {
            get => _hapticFeedbacks;
        }

        public List<string> AndroidUnsupportedDevices
        {
            get => _androidUnsupportedDevices;
        }

        public bool DisableForAndroid
        {
            get => _disableForAndroid;
        }

        public bool DisableForIOS
        {
            get => _disableForIOS;
        }


        //End of properties
    }
}
