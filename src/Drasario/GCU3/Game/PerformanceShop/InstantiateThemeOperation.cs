/*
 * Loads a theme through an async reference and hands it to the Instantiated subscribers unless the
 * instantiation was cancelled during the load. CancelInstanciation may be called at any point and
 * also releases the reference once one exists.
 */
using System.Collections;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Instantiates a theme prefab
    /// </summary>
    public class InstantiateThemeOperation : IAsyncOperation
    {

        private ThemeDescription _themeDescription;
        private IAsyncRef _themeRef;

        private bool _intanciationCanceled = false;

        private System.Action<IAsyncRef> _instantiatedEvent;
        public event System.Action<IAsyncRef> Instantiated
        {
            add { _instantiatedEvent += value; }
            remove { _instantiatedEvent -= value; }
        }

        public InstantiateThemeOperation(ThemeDescription themeDescription)
        {
            _themeDescription = themeDescription;
        }

        public override IEnumerator OnExecute()
        {
            _themeRef = new IAsyncRef();

            yield return _themeRef.LoadAsync();

            // Cancelling does not stop the load itself; the flag only keeps subscribers from
            // receiving a reference that was already released.
            if (_intanciationCanceled)
            {
                yield break;
            }

            if (_instantiatedEvent != null)
                _instantiatedEvent(_themeRef);
        }

        public void CancelInstanciation()
        {
            _intanciationCanceled = true;
            // Before OnExecute has started there is no reference to release, but the flag still
            // blocks the event.
            if(_themeRef != null)
            {
                _themeRef.Unref();
                _themeRef = null;
            }
        }
    }
}
