/*
 * Holds, per quality level, which kinds of ornamental objects may be shown, as a flag set that
 * OrnamentalObject tests against its own type. OrnamentalObjectsTypes wraps a serialized int
 * bitmask and gives it value equality on that int.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.GCU3.Quality
{
    public sealed class OrnamentalObjectsQuality : Drasario.Common.Quality.Quality
    {
        [Tooltip("Flags that will restrict which objects types should be active when this quality is the current one")]
        [SerializeField] OrnamentalObjectsTypes _activeOrnamentalObjects;
        
        public OrnamentalObjectsTypes EnabledOrnamentalObjects => _activeOrnamentalObjects;
    }
    
    [System.Serializable]
    public struct OrnamentalObjectsTypes
    {
        [SerializeField] int _bitmask;
        public bool HasFlag(OrnamentalObjectsTypes otherFlags)
        {
            // True when any bit is shared, not all bits: 0b0110 tested against 0b0100 gives true.
            // Nothing matches no value, not even itself.
            return (_bitmask & otherFlags._bitmask) != 0;
        }
        public static OrnamentalObjectsTypes FromBitmask(int bitmask) => new OrnamentalObjectsTypes { _bitmask = bitmask };

        /// <summary>
        /// int.MaxValue sets every bit except the sign bit, so a mask using only bit 31 would not
        /// match Everything.
        /// </summary>
        public static readonly OrnamentalObjectsTypes Everything = FromBitmask(int.MaxValue);
        public static readonly OrnamentalObjectsTypes Nothing = FromBitmask(0);

        public static bool operator ==(OrnamentalObjectsTypes a, OrnamentalObjectsTypes b) => a.Equals(b);
        public static bool operator !=(OrnamentalObjectsTypes a, OrnamentalObjectsTypes b) => !a.Equals(b);

        public override bool Equals(object obj)
        {
            if (obj is not OrnamentalObjectsTypes other) return false;
            return _bitmask == other._bitmask;
        }

        public override int GetHashCode() => System.HashCode.Combine(_bitmask);
    }

}
