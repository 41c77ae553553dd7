/*
 * Supplies an equality comparer that matches ids by their integer value and hashes with that
 * integer, as the struct does.
 */
using System.Collections.Generic;

namespace Drasario.Common
{
    public struct Engine3UniqueIdComparer:IEqualityComparer<Engine3UniqueId>
    {
        #region Comparison
        public bool Equals(Engine3UniqueId x, Engine3UniqueId y)
        {
            return x==y;
        }

        public int GetHashCode(Engine3UniqueId x){
            return (int)x;
        }
        #endregion
    }
}
