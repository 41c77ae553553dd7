/*
 * MonoBehaviour that relays Unity's OnDestroy message to listeners added through Subscribe. It
 * counts subscriptions so that, when Disposable is set, the UnSubscribe that brings the count to
 * zero removes this component.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Common
{
    public class GameObjectLifetimeEventProvider: MonoBehaviour
    {
        [SerializeField]
        private UnityEvent _onDestroy = new UnityEvent();

        private bool _disposable;
        public bool Disposable
        {
            get
            {
                return _disposable;
            }
            set
            {
                _disposable = value;
            }
        }

        /// <summary>
        /// Changes on every Subscribe and UnSubscribe call, whatever the event value and whether
        /// the callback was actually registered, so calls must be paired for zero to mean no
        /// listeners remain.
        /// </summary>
        private int _subscribed;

        private void OnDestroy()
        {
            _onDestroy.Invoke();
        }

        public void Subscribe(LifetimeEvent goEvent, UnityAction callback)
        {
            switch (goEvent)
            {
                case LifetimeEvent.OnDestroy:
                    _onDestroy.AddListener(callback);
                    break;
            }

            _subscribed++;
        }

        public void UnSubscribe(LifetimeEvent goEvent, UnityAction callback)
        {
            switch (goEvent)
            {
                case LifetimeEvent.OnDestroy:
                    _onDestroy.RemoveListener(callback);
                    break;
            }

            _subscribed--;

            if(_subscribed == 0 && Disposable)
            {
                // Destroys only this component, not its GameObject.
                Destroy(this);
            }
        }
    }
}
