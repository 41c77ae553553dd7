/*
 * Compares DynamicCharacteristic values by their byte cast and uses that same byte as the hash, so
 * equal values always hash alike.
 */
using System.Collections.Generic;

namespace Drasario.Racing.Catalogs
{
    public class DynamicCharacteristicComparer : IEqualityComparer<DynamicCharacteristic>
    {
        public bool Equals(DynamicCharacteristic x, DynamicCharacteristic y)
        {
            return (byte)x == (byte)y;
        }

        public int GetHashCode(DynamicCharacteristic obj)
        {
            return (byte)obj;
        }
    }
}
