/*
 * Extends the vehicle sound settings with FMOD event paths for each traffic car type and a traffic
 * bank reference. TryGetTrafficSounds looks up the aero and rolling event paths for a given
 * TrafficCarType.
 */
using System.Collections.Generic;
using Drasario.Core.Audio.FMOD;
using Drasario.GCU3.Traffic;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Audio
{
    public sealed class GCU3VehicleCommonSoundEventSettings : VehicleCommonSoundEventSettings
    {
        [SerializeField]
        private List<TrafficTypeSounds> _trafficSounds;
        
        [Header("Traffic")]
        [SerializeField, BankRef]
        private string _trafficBankRef = string.Empty;

        [System.Serializable]
        private struct TrafficTypeSounds
        {
            public TrafficCarType TrafficType;
            
            [EventRef] 
            public string AeroEventPath;
            [EventRef] 
            public string RollingEventPath;

            /// <summary>
            /// Returns the traffic type name as the text for the entry.
            /// </summary>
            public override string ToString() => $"{TrafficType}";
        }

        public string TrafficBankRef => _trafficBankRef;

        public bool TryGetTrafficSounds(TrafficCarType type, out string aeroEventPath, out string rollingEventPath)
        {
            // A null or empty list reports no match, with both output paths set to null.
            if (_trafficSounds == null || _trafficSounds.Count <= 0)
            {
                aeroEventPath = null;
                rollingEventPath = null;
                return false;
            }

            // Linear search; when two entries share a type, the first one wins.
            foreach (TrafficTypeSounds trafficTypeSound in _trafficSounds)
            {
                if (trafficTypeSound.TrafficType == type)
                {
                    aeroEventPath = trafficTypeSound.AeroEventPath;
                    rollingEventPath = trafficTypeSound.RollingEventPath;
                    return true;
                }
            }

            aeroEventPath = null;
            rollingEventPath = null;
            // When no entry matches, the outputs are the same nulls as in the empty case.
            return false;
        }
    }
}
