/*
 * Event arguments holding one value of type T as Type, with Destroy and Clear hooks that do
 * nothing unless overridden.
 */
using System;

using UnityEngine;

namespace Drasario.Common
{
    public class BaseEventArgs<T> : EventArgs
    {
        private T _type;

        public BaseEventArgs(T type)
        {
            _type = type;
        }

        public T Type { get { return _type; } }

        public virtual void Destroy() { }

        public virtual void Clear() {}
    }
}
