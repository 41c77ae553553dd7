using System;

namespace Drasario.Common
{
    /// <summary>
    /// Generic preventer implementation.
    /// Supports multiple bans.
    /// The preventer raises an event each time its content changes.
    /// </summary>
    public abstract class IPreventer<T> : IDeletable
    {
        /// <summary>
        /// Removing before adding ensures a handler is never registered twice.
        /// </summary>
        public event Action ChangedEvent
        {
            add
            {
                _changedEvent -= value;
                _changedEvent += value;
            }
            remove
            {
                _changedEvent -= value;
            }
        }
        private Action _changedEvent;

        /// <summary>
        /// Returns true if the blackouter has no more elements that might block others.
        /// </summary>
        public abstract bool IsEmpty();
        public abstract int Count();

        /// <summary>
        /// Returns true if the element was added to the blackouter.
        /// </summary>
        public abstract bool Contains(T element);

        /// <summary>
        /// Drops every subscriber. Subclasses must call the base implementation last, after their
        /// own cleanup.
        /// </summary>
        public virtual void Delete()
        {
            _changedEvent = null;
        }

        protected void RaiseChangedEvent()
        {
            if (_changedEvent != null)
            {
                _changedEvent();
            }
        }
    }

    public abstract class IPreventerParameters : IDeletable
    {
        public virtual void Delete()
        {
        }
    }
}
