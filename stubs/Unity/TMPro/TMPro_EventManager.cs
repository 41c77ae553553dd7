// Stand-in for the TextMesh Pro package (TMPro.TMPro_EventManager, TMPro.FastAction): not the package; the
// text-changed event that a TMP_Text raises when its text is set, with the listeners added and removed as the
// package lets them.
using System;
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction<A>
    {
        private readonly LinkedList<Action<A>> _delegates = new LinkedList<Action<A>>();
        private readonly Dictionary<Action<A>, LinkedListNode<Action<A>>> _lookup = new Dictionary<Action<A>, LinkedListNode<Action<A>>>();

        public void Add(Action<A> rhs)
        {
            if (_lookup.ContainsKey(rhs)) return;
            _lookup[rhs] = _delegates.AddLast(rhs);
        }

        public void Remove(Action<A> rhs)
        {
            if (_lookup.TryGetValue(rhs, out LinkedListNode<Action<A>> node))
            {
                _lookup.Remove(rhs);
                _delegates.Remove(node);
            }
        }

        public void Call(A a)
        {
            LinkedListNode<Action<A>> node = _delegates.First;
            while (node != null)
            {
                LinkedListNode<Action<A>> next = node.Next;
                node.Value(a);
                node = next;
            }
        }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();

        public static void ON_TEXT_CHANGED(UnityEngine.Object obj)
        {
            TEXT_CHANGED_EVENT.Call(obj);
        }
    }
}
