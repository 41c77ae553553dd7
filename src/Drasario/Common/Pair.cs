/*
 * Mutable generic pair with value equality, usable as a dictionary key or set element. Both
 * backing fields carry Unity's SerializeField and DtdSerializeField, so both serializers store the
 * private fields, while First and Second are plain accessors over them.
 */
using System;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Common
{
    [Serializable]
    public class Pair<Type_First, Type_Second>
    {
        [SerializeField]
        [DtdSerializeField]
        private Type_First _first;

        [SerializeField]
        [DtdSerializeField]
        private Type_Second _second;

        public Pair() { }
        public Pair(Type_First first, Type_Second second)
        {
            this.First = first;
            this.Second = second;
        }

        public Type_First First
        {
            get { return _first; }
            set { _first = value; }
        }

        public Type_Second Second
        {
            get { return _second; }
            set { _second = value; }
        }

        /// <summary>
        /// Equal only for the same concrete type with equal parts. A null _first or _second is
        /// treated as a null value here and in GetHashCode.
        /// </summary>
        public override bool Equals(System.Object obj)
        {
            // Comparing GetType means a subclass instance is never equal to a base Pair, even with
            // equal parts.
            if (obj == null || GetType() != obj.GetType())
                return false;
            Pair<Type_First, Type_Second> pairObj = (Pair<Type_First, Type_Second>) obj;
            // System.Object.Equals handles null parts itself and otherwise defers to the parts'
            // own Equals.
            return System.Object.Equals(_first, pairObj._first) && System.Object.Equals(_second, pairObj._second);
        }

        public override int GetHashCode()
        {
            // The sum ignores order: with int parts, Pair(1, 2) and Pair(2, 1) both hash to 3,
            // while Equals still tells them apart. Because the fields are mutable, changing a pair
            // that is used as a key changes its hash.
            return (_first == null ? 0 : _first.GetHashCode()) + (_second == null ? 0 : _second.GetHashCode());
        }
    }
}
