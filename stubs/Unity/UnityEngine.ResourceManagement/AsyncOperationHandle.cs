// Stand-in for Unity's Addressables package (UnityEngine.ResourceManagement.AsyncOperations): not the package; a
// handle on one load operation. Operations of the stand-in registry finish when they are created (the Completed
// callbacks of a finished operation run when they are added); scene loads finish with the engine stand-in's scene
// load. A failed operation's Task still completes, with a default Result, as the package's does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None = 0,
        Succeeded = 1,
        Failed = 2,
    }

    /// <summary>The state of one operation, shared by every copy of its handles.</summary>
    internal abstract class OperationState
    {
        internal int Version;
        internal AsyncOperationStatus Status;
        internal Exception OperationException;
        internal bool IsDone;
        internal float Progress;
        internal string DebugName;
        internal Func<float> ProgressSource;
        internal Action ForceCompletion;
        internal Action OnRelease;
        private List<Action<AsyncOperationHandle>> _completedTypeless;

        internal abstract object ResultObject { get; }
        internal abstract Task<object> TypelessTask { get; }
        protected abstract void InvokeTyped();

        internal float PercentComplete => IsDone ? 1f : (ProgressSource != null ? ProgressSource() : Progress);

        internal void AddTypeless(Action<AsyncOperationHandle> callback)
        {
            if (callback == null) return;
            if (IsDone) { callback(new AsyncOperationHandle(this, Version)); return; }
            (_completedTypeless ??= new List<Action<AsyncOperationHandle>>()).Add(callback);
        }

        internal void RemoveTypeless(Action<AsyncOperationHandle> callback) => _completedTypeless?.Remove(callback);

        protected void Finish(AsyncOperationStatus status, Exception exception)
        {
            if (IsDone) return;
            Status = status;
            OperationException = exception;
            IsDone = true;
            Progress = 1f;
            if (exception != null)
                Console.Error.WriteLine($"[Addressables] {DebugName}: {exception.Message}");
            InvokeTyped();
            if (_completedTypeless != null)
            {
                var callbacks = _completedTypeless.ToArray();
                _completedTypeless = null;
                foreach (var callback in callbacks) callback(new AsyncOperationHandle(this, Version));
            }
        }

        internal void Release()
        {
            // Every copy of every handle shares this one version, so a single Release invalidates
            // them all at once. The package instead counts references and ends the operation only
            // when the last one is released.
            Version++;
            OnRelease?.Invoke();
            OnRelease = null;
        }
    }

    internal sealed class OperationState<T> : OperationState
    {
        internal T Result;
        private List<Action<AsyncOperationHandle<T>>> _completed;
        private readonly TaskCompletionSource<T> _tcs = new TaskCompletionSource<T>();
        private Task<object> _typelessTask;

        internal OperationState(string debugName) { DebugName = debugName; }

        internal override object ResultObject => Result;
        internal Task<T> Task => _tcs.Task;
        internal override Task<object> TypelessTask => _typelessTask ??= WrapTask();

        private async Task<object> WrapTask() => await _tcs.Task;

        internal void Succeed(T result) { Result = result; Finish(AsyncOperationStatus.Succeeded, null); }

        internal void Fail(Exception exception) { Result = default; Finish(AsyncOperationStatus.Failed, exception); }

        internal void AddTyped(Action<AsyncOperationHandle<T>> callback)
        {
            if (callback == null) return;
            if (IsDone) { callback(new AsyncOperationHandle<T>(this, Version)); return; }
            (_completed ??= new List<Action<AsyncOperationHandle<T>>>()).Add(callback);
        }

        internal void RemoveTyped(Action<AsyncOperationHandle<T>> callback) => _completed?.Remove(callback);

        protected override void InvokeTyped()
        {
            if (_completed != null)
            {
                var callbacks = _completed.ToArray();
                _completed = null;
                foreach (var callback in callbacks) callback(new AsyncOperationHandle<T>(this, Version));
            }
            _tcs.TrySetResult(Result);
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly OperationState<TObject> m_State;
        internal readonly int m_Version;

        internal AsyncOperationHandle(OperationState<TObject> state, int version) { m_State = state; m_Version = version; }

        private OperationState<TObject> State
        {
            get
            {
                if (!IsValid()) throw new Exception("Attempting to use an invalid operation handle");
                return m_State;
            }
        }

        public bool IsValid() => m_State != null && m_State.Version == m_Version;

        public AsyncOperationStatus Status => State.Status;
        public TObject Result => State.Result;
        public bool IsDone => !IsValid() || m_State.IsDone;
        public float PercentComplete => IsValid() ? m_State.PercentComplete : 0f;
        public Exception OperationException => State.OperationException;
        public string DebugName => IsValid() ? m_State.DebugName : "InvalidHandle";
        public Task<TObject> Task => State.Task;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => State.AddTyped(value);
            remove => State.RemoveTyped(value);
        }

        /// <summary>Finishes the operation now where it can be, and returns its result.</summary>
        public TObject WaitForCompletion()
        {
            // Without a ForceCompletion action, an unfinished operation returns its current Result
            // at once. The package instead blocks until the operation ends.
            if (IsValid() && !m_State.IsDone) m_State.ForceCompletion?.Invoke();
            return IsValid() ? m_State.Result : default;
        }

        public void Release()
        {
            if (IsValid()) m_State.Release();
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle)
            => new AsyncOperationHandle(handle.m_State, handle.m_Version);

        public bool Equals(AsyncOperationHandle<TObject> other) => m_State == other.m_State && m_Version == other.m_Version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> other && Equals(other);
        public override int GetHashCode() => m_State == null ? 0 : m_State.GetHashCode() * 17 + m_Version;

        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle : IEnumerator, IEquatable<AsyncOperationHandle>
    {
        internal readonly OperationState m_State;
        internal readonly int m_Version;

        internal AsyncOperationHandle(OperationState state, int version) { m_State = state; m_Version = version; }

        private OperationState State
        {
            get
            {
                if (!IsValid()) throw new Exception("Attempting to use an invalid operation handle");
                return m_State;
            }
        }

        public bool IsValid() => m_State != null && m_State.Version == m_Version;

        public AsyncOperationStatus Status => State.Status;
        public object Result => State.ResultObject;
        public bool IsDone => !IsValid() || m_State.IsDone;
        public float PercentComplete => IsValid() ? m_State.PercentComplete : 0f;
        public Exception OperationException => State.OperationException;
        public string DebugName => IsValid() ? m_State.DebugName : "InvalidHandle";
        public Task<object> Task => State.TypelessTask;

        public event Action<AsyncOperationHandle> Completed
        {
            add => State.AddTypeless(value);
            remove => State.RemoveTypeless(value);
        }

        public object WaitForCompletion()
        {
            if (IsValid() && !m_State.IsDone) m_State.ForceCompletion?.Invoke();
            return IsValid() ? m_State.ResultObject : null;
        }

        public AsyncOperationHandle<T> Convert<T>()
        {
            if (m_State != null && !(m_State is OperationState<T>))
                throw new InvalidCastException($"The operation {m_State.DebugName} does not give a {typeof(T).Name}");
            return new AsyncOperationHandle<T>((OperationState<T>)m_State, m_Version);
        }

        public void Release()
        {
            if (IsValid()) m_State.Release();
        }

        public bool Equals(AsyncOperationHandle other) => m_State == other.m_State && m_Version == other.m_Version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle other && Equals(other);
        public override int GetHashCode() => m_State == null ? 0 : m_State.GetHashCode() * 17 + m_Version;

        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}
