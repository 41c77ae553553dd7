// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Utilities.Observable): not the package; subscribes a plain callback to an observable.
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>The package's Call extension; placed in UnityEngine.InputSystem so that part files importing only that namespace (InputManager) see it too.</summary>
    public static class Observable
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

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>Observable with a list of observers; used for InputSystem.onAnyButtonPress.</summary>
    internal sealed class ObserverList<TValue> : IObservable<TValue>
    {
        private readonly System.Collections.Generic.List<IObserver<TValue>> m_Observers = new System.Collections.Generic.List<IObserver<TValue>>();

        public IDisposable Subscribe(IObserver<TValue> observer)
        {
            m_Observers.Add(observer);
            return new Unsubscriber(this, observer);
        }

        public void Notify(TValue value)
        {
            foreach (var observer in m_Observers.ToArray())
                observer.OnNext(value);
        }

        private sealed class Unsubscriber : IDisposable
        {
            private ObserverList<TValue> m_List;
            private readonly IObserver<TValue> m_Observer;
            public Unsubscriber(ObserverList<TValue> list, IObserver<TValue> observer) { m_List = list; m_Observer = observer; }
            public void Dispose()
            {
                m_List?.m_Observers.Remove(m_Observer);
                m_List = null;
            }
        }
    }
}
