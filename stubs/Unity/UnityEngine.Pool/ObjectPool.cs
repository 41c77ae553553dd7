// Stand-in for the Unity engine (UnityEngine.Pool.ObjectPool, ListPool): not the engine; simple working pools.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    /// <summary>
    /// ObjectPool reuses released items from a stack and creates new ones only when it is empty;
    /// PooledObject releases its item on Dispose, and the other pools share one static ObjectPool
    /// per type.
    /// </summary>
    public interface IObjectPool<T> where T : class
    {
        int CountInactive { get; }
        T Get();
        PooledObject<T> Get(out T v);
        void Release(T element);
        void Clear();
    }

    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T m_ToReturn;
        readonly IObjectPool<T> m_Pool;
        internal PooledObject(T value, IObjectPool<T> pool) { m_ToReturn = value; m_Pool = pool; }
        void IDisposable.Dispose() => m_Pool.Release(m_ToReturn);
    }

    public class ObjectPool<T> : IDisposable, IObjectPool<T> where T : class
    {
        readonly Stack<T> m_Stack = new Stack<T>();
        readonly Func<T> m_CreateFunc;
        readonly Action<T> m_ActionOnGet, m_ActionOnRelease, m_ActionOnDestroy;
        readonly int m_MaxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            m_CreateFunc = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            m_ActionOnGet = actionOnGet; m_ActionOnRelease = actionOnRelease; m_ActionOnDestroy = actionOnDestroy; m_MaxSize = maxSize;
        }

        public int CountAll { get; private set; }
        public int CountInactive => m_Stack.Count;

        public T Get()
        {
            T element;
            if (m_Stack.Count == 0) { element = m_CreateFunc(); CountAll++; }
            else element = m_Stack.Pop();
            m_ActionOnGet?.Invoke(element);
            return element;
        }
        public PooledObject<T> Get(out T v) => new PooledObject<T>(v = Get(), this);
        public void Release(T element)
        {
            m_ActionOnRelease?.Invoke(element);
            if (CountInactive < m_MaxSize) m_Stack.Push(element);
            else { CountAll--; m_ActionOnDestroy?.Invoke(element); }
        }
        public void Clear()
        {
            if (m_ActionOnDestroy != null) foreach (T item in m_Stack) m_ActionOnDestroy(item);
            m_Stack.Clear();
            CountAll = 0;
        }
        public void Dispose() => Clear();
    }

    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        internal static readonly ObjectPool<TCollection> s_Pool = new ObjectPool<TCollection>(() => new TCollection(), null, l => l.Clear());
        public static TCollection Get() => s_Pool.Get();
        public static PooledObject<TCollection> Get(out TCollection value) => s_Pool.Get(out value);
        public static void Release(TCollection toRelease) => s_Pool.Release(toRelease);
    }

    public class ListPool<T> : CollectionPool<List<T>, T> { }
    public class DictionaryPool<TKey, TValue> : CollectionPool<Dictionary<TKey, TValue>, KeyValuePair<TKey, TValue>> { }

    public class GenericPool<T> where T : class, new()
    {
        internal static readonly ObjectPool<T> s_Pool = new ObjectPool<T>(() => new T());
        public static T Get() => s_Pool.Get();
        public static PooledObject<T> Get(out T value) => s_Pool.Get(out value);
        public static void Release(T toRelease) => s_Pool.Release(toRelease);
    }
}
