/*
 * Builds a bucketed index over IIndexSortable items: each non-null item goes into the map slot its
 * GetIndex returns for the current dimension, and items sharing a slot are chained through their
 * own previous/next links. In safe mode each chain is kept in ascending CompareTo order; otherwise
 * new items are pushed onto the chain head. Sort and SortOperation first prepare the map, then
 * insert every element in array order, and the map and links stay readable through HashMap until
 * the next sort or Clear.
 */
using Drasario.Common;
using System;
using System.Collections;
using System.IO;

namespace Drasario.TrackCommon
{
    public class IndexSort<T> where T : IIndexSortable
    {
        #region Private fields
        /// <summary>
        /// Dimension of the sorting map
        /// </summary>
        private float _dimension;

        /// <summary>
        /// Sorting map
        /// </summary>
        private T[] _hashMap;
        #endregion
        #region Public property
        /// <summary>
        /// Sorting map
        /// </summary>
        public T[] HashMap
        {
            get { return _hashMap; }
            set { _hashMap = value; }
        }
        #endregion
        #region Public methods

        /// <summary>
        /// Sorting method, as a coroutine
        /// </summary>
        /// <param name="array">Array to sort</param>
        /// <param name="dimensionX">Dimension of the sorting map</param>
        /// <param name="safe">Should we iterate sub-items during sorting, to add the item at the right place</param>
        /// <returns></returns>
        public IEnumerator SortOperation(T[] array, int dimensionX, bool safe = true)
        {
            InitializeHashMap(array, dimensionX);

            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] != null)
                {
                    InsertElement(array[i], safe);
                }
            }

            // All insertion has already happened by this point; the single yield only makes the
            // method usable as a coroutine step.
            yield return null;
        }

        /// <summary>
        /// Sorting method
        /// </summary>
        /// <param name="array">Array to sort</param>
        /// <param name="hashMap">Sorting map</param>
        /// <param name="safe">Should we iterate sub-items during sorting, to add the item at the right place</param>
        public void Sort(T[] array, T[] hashMap, bool safe = true)
        {
            InitializeHashMap(array, hashMap);

            for (int i = 0; i < array.Length; i++)
            {
				if (array[i] != null)
				{
                	InsertElement(array[i], safe);
				}
            }
        }
        
        public void Sort(T[] array, int dimensionX, bool safe = true)
        {
            InitializeHashMap(array, dimensionX);

            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] != null)
                {
                    InsertElement(array[i], safe);
                }
            }

        }
        /// <summary>
        /// Drops the map reference, so the next int-dimension sort allocates a fresh array;
        /// elements keep whatever links they had.
        /// </summary>
        public void Clear()
        {
            _hashMap = null;
            _dimension = 0;
        }

        #endregion
        #region Private methods
        private void InitializeHashMap(T[] array, T[] hashMap)
        {
            // With no input the map and dimension are left as a previous sort left them, so
            // HashMap still shows the old buckets.
            if (array.Length == 0)
            {
                return;
            }

            // The caller's array becomes the map: its length sets the dimension and its slots are
            // wiped, so any earlier content is lost.
            _hashMap = hashMap;
            _dimension = _hashMap.Length;

            Array.Clear(_hashMap, 0, _hashMap.Length);
        }

        private void InitializeHashMap(T[] array, int dimensionX)
        {
            // Same empty-input rule as the overload above.
            if (array.Length == 0)
            {
                return;
            }

            _dimension = dimensionX;

            // An existing map is reused when it is at least dimensionX long and keeps its larger
            // size, so HashMap.Length may exceed the dimension. Example: a 64-slot map with
            // dimensionX 32 is only cleared; dimensionX 100 allocates a new 100-slot array,
            // already null-filled, hence the early return.
            if (_hashMap == null || _hashMap.Length < _dimension)
            {
                _hashMap = new T[(int)_dimension];
                return;
            }

            Array.Clear(_hashMap, 0, _hashMap.Length);
        }

        private void InsertElement(T element, bool safe)
        {
            int index = 0;
            
            // Elements may still point at neighbours from an earlier sort; an item dropped into an
            // empty slot or appended at a chain end must end with null links.
            element.SetNext(null);
            element.SetPrevious(null);
            // GetIndex must return a value from 0 to the map length minus one, since the map is
            // indexed directly with it.
            index = element.GetIndex(_dimension);

            if (_hashMap[index] == null)
            {
                _hashMap[index] = element;
                return;
            }

            IIndexSortable currentElement = _hashMap[index];

            // Walks the chain and inserts before the first item that element compares less than or
            // equal to, so equal items end up newest first. Example: slot holds A→C with A < B <
            // C; B against A is positive, so it steps on; B against C is not, so A.next=B,
            // B.prev=A, B.next=C, C.prev=B.
            if (safe)
            {
                bool done = false;
                IIndexSortable prevItem = null;

                while (!done)
                {
                    // Ran past the last item after at least one step, so element is larger than
                    // everything and becomes the new tail.
                    if(currentElement == null && prevItem != null)
                    {
                        prevItem.SetNext(element);
                        element.SetPrevious(prevItem);
                        done = true;
                    }
                    else if (element.CompareTo(currentElement) <= 0)
                    {
                        element.SetNext(currentElement);

                        if (prevItem != null)
                        {
                            prevItem.SetNext(element);
                            element.SetPrevious(prevItem);
                            currentElement.SetPrevious(element);
                        }
                        else
                        {
                            // Element sorts before the head, so it replaces the head in the slot.
                            _hashMap[index] = element;
                            currentElement.SetPrevious(element);
                        }

                        done = true;
                    }
                    else
                    {
                        prevItem = currentElement;
                        currentElement = currentElement.GetNext();
                    }
                }
            }
            else
            {
                // Skips comparisons and pushes element onto the head, so the chain is in reverse
                // insertion order rather than sorted.
                element.SetNext(currentElement);
                _hashMap[index] = element;
                currentElement.SetPrevious(element);
            }
        }

        public void DumpHashMapInFile(string filePath)
        {
            // Overwrites filePath with one line per map slot: "null" for an empty slot, otherwise
            // each chained value's ToString followed by " < ", head to tail; a map from a prior
            // sort is required.
            using (FileStream fs = File.Open(filePath, FileMode.Create))
            {
                StreamWriter writer = new StreamWriter(fs);

                for(int i = 0;i < _hashMap.Length;i++)
                {
                    string text = "";
                    T it = _hashMap[i];

                    if(it == null)
                    {
                        text = "null";
                    }
                    else
                    {
                        do
                        {
                            text += it.GetValue().ToString() + " < ";
                            // GetNext returns the interface type; InsertElement only links T
                            // elements, so the cast matches chains built here.
                            it = (T)it.GetNext();
                        }
                        while (it != null);
                    }

                    writer.WriteLine(text);
                }

                // Closing the writer flushes buffered text before the using block disposes the
                // stream.
                writer.Close();
            }
        }


        #endregion
    }
}
