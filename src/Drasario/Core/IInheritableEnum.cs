/*
 * Base class for enum-like types that subclasses can extend, each instance holding an int Value
 * and a display Label. Comparisons with an int use Value only and throw NullReferenceException
 * when the instance is null. Between two instances, == and Equals also require the same runtime
 * type, while the ordering operators compare Value alone.
 */
using System;
using UnityEngine;

namespace Drasario.Core
{
    /// <summary>
    /// A enum-like that support inheritance.
    /// 
    /// Be aware that unlike standard enums, the assigned values are instance-specific.
    /// This means that any Equals made between enums of different instances will be false.
    /// However, you can still cast then to int to compare them manually.
    /// </summary>
    [Serializable]
    public abstract class IInheritableEnum : IEquatable<int>
    {
        [SerializeField] private int _value = -1;
        public int Value => _value;

        [SerializeField] private string _label = string.Empty;
        public string Label => _label;

        /// <summary>
        /// The constructor is protected, so only subclasses can create values.
        /// </summary>
        protected IInheritableEnum(int value, string label)
        {
            _value = value;
            _label = label;
        }


        /// <summary>
        /// String formatting shows the label, not the number.
        /// </summary>
        public override string ToString()
        {
            return _label;
        }

        /// <summary>
        /// A null instance throws here instead of returning false, which differs from the
        /// instance-to-instance == below.
        /// </summary>
        public static bool operator ==(IInheritableEnum e, int i)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return e.Value.Equals(i);
        }
        /// <summary>
        /// Built on ==, so a null instance throws here too.
        /// </summary>
        public static bool operator !=(IInheritableEnum e, int i)
        {
            return !(e == i);
        }
        public static bool operator <(IInheritableEnum e, int i)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return e.Value < i;
        }
        public static bool operator >(IInheritableEnum e, int i)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return e.Value > i;
        }
        public static bool operator <=(IInheritableEnum e, int i)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return e.Value <= i;
        }
        public static bool operator >=(IInheritableEnum e, int i)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return e.Value >= i;
        }

        /// <summary>
        /// These mirror the operators above with the int on the left, so that 3 == e and 3 &lt; e
        /// also compile.
        /// </summary>
        public static bool operator ==(int i, IInheritableEnum e)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return e.Value.Equals(i);
        }
        public static bool operator !=(int i, IInheritableEnum e)
        {
            return !(e == i);
        }
        public static bool operator <(int i, IInheritableEnum e)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return i < e.Value;
        }
        public static bool operator >(int i, IInheritableEnum e)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return i > e.Value;
        }
        public static bool operator <=(int i, IInheritableEnum e)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return i <= e.Value;
        }
        public static bool operator >=(int i, IInheritableEnum e)
        {
            if (e is null)
            {
                throw new NullReferenceException();
            }
            return i >= e.Value;
        }

        public static bool operator ==(IInheritableEnum a, IInheritableEnum b)
        {
            // The code uses "is null" because writing a == null here would call this same operator
            // again.
            if(a is null && b is null)
            {
                return true;
            }
            if(a is null || b is null)
            {
                return false;
            }
            // Because Equals checks the runtime type, two different subclasses that both hold
            // Value 2 are not ==, even though both <= and >= return true for them.
            return a.Equals(b);
        }
        public static bool operator !=(IInheritableEnum a, IInheritableEnum b)
        {
            return !(a == b);
        }
        /// <summary>
        /// The ordering operators ignore the runtime type and throw if either side is null.
        /// </summary>
        public static bool operator <(IInheritableEnum a, IInheritableEnum b)
        {
            if (a is null || b is null)
            {
                throw new NullReferenceException();
            }
            return a.Value < b.Value;
        }
        public static bool operator >(IInheritableEnum a, IInheritableEnum b)
        {
            if (a is null || b is null)
            {
                throw new NullReferenceException();
            }
            return a.Value > b.Value;
        }
        public static bool operator <=(IInheritableEnum a, IInheritableEnum b)
        {
            if (a is null || b is null)
            {
                throw new NullReferenceException();
            }
            return a.Value <= b.Value;
        }
        public static bool operator >=(IInheritableEnum a, IInheritableEnum b)
        {
            if (a is null || b is null)
            {
                throw new NullReferenceException();
            }
            return a.Value >= b.Value;
        }


        public override bool Equals(object obj)
        {
            // Only an object of exactly the same runtime type can be equal, so a subclass value
            // never equals a base-class value that holds the same number.
            if (obj is null || obj.GetType() != GetType())
            {
                return false;
            }

            IInheritableEnum other = obj as IInheritableEnum;
            return _value == other._value;
        }

        public override int GetHashCode()
        {
            // The hash is the raw value, which matches Equals because equal instances always share
            // their value.
            return _value;
        }

        /// <summary>
        /// This overload compares the number alone and takes no account of the runtime type.
        /// </summary>
        public bool Equals(int other)
        {
            return _value == other;
        }
    }
}
