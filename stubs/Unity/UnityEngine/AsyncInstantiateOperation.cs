// Stand-in for the Unity engine (UnityEngine.AsyncInstantiateOperation): not the engine; Object.InstantiateAsync
// makes the copies at once and completes on the next frame; awaiting it gives the copies.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// InstantiateAsyncCore makes the copies before it returns the operation. Engine.Schedule
    /// completes the operation later, and completing it runs the continuations of any awaiters.
    /// </summary>
    public class AsyncInstantiateOperation : AsyncOperation
    {
        internal Object[] m_Result;
        public Object[] Result => m_Result;
        /// <summary>
        /// Returns at once and leaves isDone false until the scheduled completion, unlike Unity,
        /// where it blocks until the instantiation is finished. Cancel does nothing here, unlike
        /// Unity, which stops the operation.
        /// </summary>
        public void WaitForCompletion() { }
        public void Cancel() { }
    }

    public class AsyncInstantiateOperation<T> : AsyncInstantiateOperation where T : Object
    {
        public new T[] Result => Array.ConvertAll(m_Result, o => (T)o);

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly AsyncInstantiateOperation<T> m_Op;
            internal Awaiter(AsyncInstantiateOperation<T> op) { m_Op = op; }
            public bool IsCompleted => m_Op.isDone;
            public T[] GetResult() => m_Op.Result;
            public void OnCompleted(Action continuation)
            {
                if (m_Op.isDone) { continuation(); return; }
                m_Op.completed += _ => continuation();
            }
        }
    }

    public partial class Object
    {
        static AsyncInstantiateOperation<T> InstantiateAsyncCore<T>(T original, int count, Func<T> make) where T : Object
        {
            var op = new AsyncInstantiateOperation<T>();
            var result = new Object[Math.Max(0, count)];
            for (int i = 0; i < result.Length; i++) result[i] = make();
            op.m_Result = result;
            Engine.Schedule(0f, op.Complete);
            return op;
        }

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original) where T : Object => InstantiateAsyncCore(original, 1, () => Instantiate(original));
        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent) where T : Object => InstantiateAsyncCore(original, 1, () => Instantiate(original, parent));
        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Vector3 position, Quaternion rotation) where T : Object => InstantiateAsyncCore(original, 1, () => Instantiate(original, position, rotation));
        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent, Vector3 position, Quaternion rotation) where T : Object => InstantiateAsyncCore(original, 1, () => Instantiate(original, position, rotation, parent));
        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, int count) where T : Object => InstantiateAsyncCore(original, count, () => Instantiate(original));
        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, int count, Transform parent) where T : Object => InstantiateAsyncCore(original, count, () => Instantiate(original, parent));
    }
}
