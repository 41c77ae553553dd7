/*
 * Wraps a List<T> and records in a flag whether its contents were changed through its mutating
 * methods; callers poll IsDirty and reset the flag with CleanDirty. Read methods such as Find,
 * Contains and ToArray pass straight to the inner list and leave the flag alone. The _Clean
 * methods change the list without setting the flag. Only the inner list carries serialization
 * attributes, so the flag is kept in memory only.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;



namespace Drasario.Core
{
    [Serializable]
    public class DirtyList<T>
    {
        [DtdSerializeField, SerializeField]
        private List<T> _list;
        private bool _dirtyFlag;


        public int Count => _list.Count;

        public T this[int index]
        {
            get => _list[index];
            set
            {
                // Only a differing value marks the list dirty.
                if(!EqualityComparer<T>.Default.Equals(_list[index], value))
                {
                    SetDirty();
                }
                _list[index] = value;
            }
        }


        public DirtyList()
        {
            _list = new List<T>();
        }

        /// <summary>
        /// The copy starts dirty, unlike the other constructors, and gets its own List holding the
        /// same elements as the source.
        /// </summary>
        public DirtyList(DirtyList<T> list)
        {
            SetDirty();
            _list = new List<T>(list._list);
        }

        public DirtyList(int capacity)
        {
            _list = new List<T>(capacity);
        }

        public DirtyList(IEnumerable<T> collection)
        {
            _list = new List<T>(collection);
        }


        /// <summary>
        /// Clearing an already empty list leaves the flag unchanged, whereas DirtyClear sets it in
        /// every case.
        /// </summary>
        public void Clear()
        {
            if(_list.Count > 0)
            {
                SetDirty();
            }
            _list.Clear();
        }

        public T Find(Predicate<T> match)
        {
            return _list.Find(match);
        }

        public List<T> FindAll(Predicate<T> match)
        {
            return _list.FindAll(match);
        }

        public bool Contains(T item)
        {
            return _list.Contains(item);
        }

        /// <summary>
        /// A public GetEnumerator is enough for foreach to walk a DirtyList directly.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public void Add(T item)
        {
            SetDirty();
            _list.Add(item);
        }

        public void AddRange(IEnumerable<T> collection)
        {
            SetDirty();
            _list.AddRange(collection);
        }

        /// <summary>
        /// The flag is set before the removal, so it becomes true even when the item is absent and
        /// false is returned.
        /// </summary>
        public bool Remove(T item)
        {
            SetDirty();
            return _list.Remove(item);
        }

        public void RemoveAt(int index)
        {
            // Because the flag is set first, an out-of-range index still leaves the list marked
            // dirty when RemoveAt throws.
            SetDirty();
            _list.RemoveAt(index);
        }

        public int RemoveAll(Predicate<T> predicate)
        {
            // The flag is set even when the predicate matches nothing and 0 is returned.
            SetDirty();
            return _list.RemoveAll(predicate);
        }

        public List<TOutput> ConvertAll<TOutput>(Converter<T, TOutput> converter)
        {
             return _list.ConvertAll(converter);
        }

        public List<TOutput> ConvertAllSubClassOf<TOutput>()
        {
            return _list.ConvertAllSubClassOf<TOutput>();
        }

        public bool Exists(Predicate<T> match)
        {
            return _list.Exists(match);
        }

        public T[] ToArray()
        {
            return _list.ToArray();
        }

        /// <summary>
        /// Should only be call in Fixed Update. Don't modify the base list element.
        /// </summary>
        public void _CleanAdd(T item)
        {
            // SetDirty is bypassed here, so the flag keeps whatever value it had.
            _list.Add(item);
        }

        /// <summary>
        /// Should only be call in Fixed Update. Don't modify the base list element.
        /// </summary>
        public void _CleanRemove(T item)
        {
            _list.Remove(item);
        }

        /// <summary>
        /// Should only be call in Fixed Update. Don't modify the base list element.
        /// </summary>
        public void _CleanRemoveAll(Predicate<T> predicate)
        {
            _list.RemoveAll(predicate);
        }

        public void DirtyClear()
        {
            _list.Clear();
            SetDirty();
        }

        /// <summary>
        /// Later mutations set the flag again; resetting it does not undo or record any earlier
        /// change.
        /// </summary>
        public void CleanDirty()
        {
            _dirtyFlag = false;
        }

        public bool IsDirty()
        {
            return _dirtyFlag;
        }

        public List<T> GetListClone()
        {
            // The returned list is separate, so changing it neither alters the inner list nor
            // marks it dirty.
            return new List<T>(_list);
        }

        private void SetDirty()
        {
            _dirtyFlag = true;
        }
    }
}
