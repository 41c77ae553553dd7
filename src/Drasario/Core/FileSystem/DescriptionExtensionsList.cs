/*
 * Wraps a list of IDescriptionExtension so the serializer can store it through the field marked
 * DtdSerializeField, while callers still use it as a generic list, a read-only list and, by index,
 * a non-generic IList. The generic members forward directly to the inner list and keep its order,
 * duplicates and exceptions. Exists and FindIndex are also exposed from List, so callers can
 * search without reaching the field.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Core.FileSystem
{
    [System.Serializable]
    public class DescriptionExtensionsList : System.Collections.Generic.IList<IDescriptionExtension>, System.Collections.Generic.IReadOnlyList<IDescriptionExtension>, System.Collections.IList
    {
        /// <summary>
        /// The only state: every typed accessor reads or writes this list, so its order is the
        /// order that gets serialized.
        /// </summary>
        [DtdSerializeField]
        List<IDescriptionExtension> _extensions = new List<IDescriptionExtension>();

        object System.Collections.IList.this[int index]
        {
            get
            {
                return _extensions[index];
            }
            set
            {
                // The cast means a value that is not an IDescriptionExtension throws
                // InvalidCastException, while null passes through.
                _extensions[index] = (IDescriptionExtension)value;
            }
        }
        public IDescriptionExtension this[int index]
        {
            get
            {
                return _extensions[index];
            }
            set
            {
                // Replaces the element in place; an index outside 0 to Count-1 throws
                // ArgumentOutOfRangeException from the inner list.
                _extensions[index] = value;
            }
        }
        public int Count
        {
            get
            {
                return _extensions.Count;
            }
        }
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }
        public bool IsFixedSize
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }
        public bool IsSynchronized
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }
        public object SyncRoot
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }
        public void Add(IDescriptionExtension item)
        {
            _extensions.Add(item);
        }
        public int Add(object value)
        {
            throw new System.NotImplementedException();
        }
        public void Clear()
        {
            _extensions.Clear();
        }
        public bool Contains(IDescriptionExtension item)
        {
            // Matching uses the element's Equals, so for types that do not override it only the
            // same instance is found.
            return _extensions.Contains(item);
        }
        public bool Contains(object value)
        {
            throw new System.NotImplementedException();
        }
        public void CopyTo(IDescriptionExtension[] array, int arrayIndex)
        {
            _extensions.CopyTo(array, arrayIndex);
        }
        public void CopyTo(System.Array array, int index)
        {
            throw new System.NotImplementedException();
        }
        public System.Collections.Generic.IEnumerator<IDescriptionExtension> GetEnumerator()
        {
            // This is the inner list's enumerator, so changing the list during a foreach throws
            // InvalidOperationException.
            return _extensions.GetEnumerator();
        }
        public int IndexOf(IDescriptionExtension item)
        {
            return _extensions.IndexOf(item);
        }
        public int IndexOf(object value)
        {
            throw new System.NotImplementedException();
        }
        public void Insert(int index, IDescriptionExtension item)
        {
            _extensions.Insert(index, item);
        }
        public void Insert(int index, object value)
        {
            throw new System.NotImplementedException();
        }
        public bool Remove(IDescriptionExtension item)
        {
            // Removes only the first matching entry and returns false when none matches.
            return _extensions.Remove(item);
        }
        public void Remove(object value)
        {
            throw new System.NotImplementedException();
        }
        public void RemoveAt(int index)
        {
            _extensions.RemoveAt(index);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _extensions.GetEnumerator();
        }

        public bool Exists(System.Predicate<IDescriptionExtension> match)
        {
            return _extensions.Exists(match);
        }
        /// <summary>
        /// Checks count elements starting at startIndex and returns -1 when none matches; for
        /// example startIndex 2 and count 3 test indexes 2, 3 and 4.
        /// </summary>
        public int FindIndex(int startIndex, int count, System.Predicate<IDescriptionExtension> match)
        {
            return _extensions.FindIndex(startIndex, count, match);
        }
        public int FindIndex(int startIndex, System.Predicate<IDescriptionExtension> match)
        {
            return _extensions.FindIndex(startIndex, match);
        }
        public int FindIndex(System.Predicate<IDescriptionExtension> match)
        {
            return _extensions.FindIndex(match);
        }
    }
}
