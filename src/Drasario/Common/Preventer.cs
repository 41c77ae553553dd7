using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// No parameters associated with the elements.
    /// </summary>
    public class Preventer<T> : IPreventer<T>
    {
        private HashSet<T> _elements = new HashSet<T>();

        public override void Delete()
        {
            _elements.Clear();
            base.Delete();
        }

        /// <summary>
        /// A duplicate add is ignored and raises no event. Only real changes notify listeners.
        /// </summary>
        public void Add(T element)
        {
            if (!_elements.Contains(element))
            {
                _elements.Add(element);
                RaiseChangedEvent();
            }
        }

        public void Remove(T element)
        {
            if (_elements.Contains(element))
            {
                _elements.Remove(element);
                RaiseChangedEvent();
            }
        }

        /// <summary>
        /// Returns true if the blackouter has no more elements that might block others.
        /// </summary>
        public override bool IsEmpty()
        {
            return _elements.Count <= 0;
        }

        public override int Count() { return _elements.Count; }

        /// <summary>
        /// Returns true if the element was added to the blackouter.
        /// </summary>
        public override bool Contains(T element)
        {
            return _elements.Contains(element);
        }
    }
}
