// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Utilities.Observable): not the package; subscribes a plain callback to an observable.
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>The package's Call extension (its Utilities.Observable); placed in UnityEngine.InputSystem, and named apart from UniRx's Observable, so that part files importing only UnityEngine.InputSystem (InputManager) see it too.</summary>
    public static class InputObservableExtensions
    {
        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (action == null) throw new ArgumentNullException(nameof(action));
            return source.Subscribe(new CallObserver<TValue>(action));
        }

        private sealed class CallObserver<TValue> : IObserver<TValue>
        {
            private readonly Action<TValue> m_Action;
            public CallObserver(Action<TValue> action) { m_Action = action; }
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(TValue value) => m_Action(value);
        }
    }
}
