/*
 * Holds the localized label for each measurement unit (speed, distance, time and engine speed) as
 * a ScriptableObject asset, so the values come from serialized asset data rather than from code.
 * Each private serialized field is exposed through a getter-only property, so callers can read the
 * labels but cannot replace them.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Drasario.Common;

namespace Drasario.Core.Localization {
    [Serializable]
    [UseVisualElements]
    public class UnitsLocalization  : ScriptableObject {
        
        /// <summary>
        /// SerializeField lets Unity store and load these private fields with the asset; no code
        /// here assigns them, so their values are whatever the asset holds.
        /// </summary>
        [SerializeField]
        private LocalizedString _kph;

        [SerializeField]
        private LocalizedString _mph;
        
        [SerializeField]
        private LocalizedString _meter;

        [SerializeField]
        private LocalizedString _km;
        
        [SerializeField]
        private LocalizedString _mile;
        
        [SerializeField]
        private LocalizedString _second;

        [SerializeField]
        private LocalizedString _minute;
        
        [SerializeField]
        private LocalizedString _rpm;

        public LocalizedString Kph { get { return _kph; } }
        public LocalizedString Mph { get { return _mph; } }
        public LocalizedString Meter { get { return _meter; } }
        public LocalizedString Km { get { return _km; } }
        public LocalizedString Mile { get { return _mile; } }
        public LocalizedString Second { get { return _second; } }
        public LocalizedString Minute { get { return _minute; } }
        public LocalizedString Rpm { get { return _rpm; } }
    }
}
