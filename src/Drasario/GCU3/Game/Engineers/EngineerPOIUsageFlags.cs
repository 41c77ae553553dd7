/*
 * Serializable wrapper around an int bitmask that marks which usages an engineer point of interest
 * allows. HasFlag is true when the two masks share at least one bit, so it tests overlap rather
 * than containment. Equality and hashing use only the raw mask value.
 */
using System;
using IDrasarioLogger = Drasario.Common.IDrasarioLogger;
using GCU3Tags = Drasario.GCU3.GCU3Tags;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers
{
    [Serializable]
    public struct EngineerPOIUsageFlags
    {
        [SerializeField]
        private int _bitmask;

        /// <summary>
        /// int.MaxValue sets bits 0 to 30 but not the sign bit.
        /// </summary>
        public static readonly EngineerPOIUsageFlags Everything = new EngineerPOIUsageFlags() { _bitmask = int.MaxValue };
        public static readonly EngineerPOIUsageFlags Nothing = new EngineerPOIUsageFlags() { _bitmask = 0 };

        public bool HasFlag(EngineerPOIUsageFlags otherFlags)
        {
            // Example: a mask of 0b0101 tested against 0b0100 gives 0b0100, which is true. Any
            // test involving Nothing gives 0, which is false.
            return (_bitmask & otherFlags._bitmask) != 0;
        }

        public static EngineerPOIUsageFlags FromBitmask(int bitmask)
        {
            return new EngineerPOIUsageFlags() { _bitmask = bitmask };
        }


        public static bool operator==(EngineerPOIUsageFlags a, EngineerPOIUsageFlags b)
        {
            return a.Equals(b);
        }

        public static bool operator!=(EngineerPOIUsageFlags a, EngineerPOIUsageFlags b)
        {
            return !a.Equals(b);
        }

        public override bool Equals(object obj) 
        {
            if (obj is EngineerPOIUsageFlags poiUsageFlags)
            {
                return _bitmask == poiUsageFlags._bitmask;
            }

            return false; 
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(_bitmask);
        }  
    }
}
