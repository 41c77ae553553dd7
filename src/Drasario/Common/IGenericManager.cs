/*
 * Gives singleton managers a static ManagerLoaded event, raised with the instance when Initialized
 * runs; OnDestroy drops every subscriber before base cleanup.
 */
using UnityEngine;
using System;

namespace Drasario.Common
{
    public abstract class IGenericManager<t_manager> : Singleton<t_manager> where t_manager : MonoBehaviour
    {
        // Event that is triggered when a manager is loaded.
        public static event Action<t_manager> ManagerLoaded
        {
            add
            {
                // Removing first stops duplicates: adding the same handler twice still invokes it
                // only once.
                _managerLoadedEvent -= value;
                _managerLoadedEvent += value;
            }
            remove
            {
                _managerLoadedEvent -= value;
            }
        }

        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void Start() { }

        protected override void OnDestroy()
        {
            _managerLoadedEvent = null;
            base.OnDestroy();
        }

        protected override void Initialized()
        {
            base.Initialized();

            _managerLoadedEvent?.Invoke(IGenericManager<t_manager>.Instance);
        }

        private static Action<t_manager> _managerLoadedEvent;
    };
}
