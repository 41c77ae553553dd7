// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Utilities): not the package; the observable behind InputSystem.onAnyButtonPress.
using System;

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

        internal void Clear() => m_Observers.Clear();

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
