/*
 * Singleton that forwards error display calls to a backend created on enable and dropped on
 * nullify. The backend is always SystemMessaging_default, so CanShowError returns false and the
 * Show methods throw. After OnNullify the backend reference is null, so any call throws
 * NullReferenceException.
 */
using Drasario.Core.SystemMessaging.Internals;
using UnityEngine;

namespace Drasario.Core.SystemMessaging
{
    public class SystemMessaging : TrueSingleton<SystemMessaging>, Drasario.Core.SystemMessaging.Internals.ISystemMessaging
    {
        private Drasario.Core.SystemMessaging.Internals.ISystemMessaging _internal;

        public bool CanShowError()
        {
            return _internal.CanShowError();
        }

        public void ShowError(IResult result)
        {
            _internal.ShowError(result);
        }

        public void ShowError(IErrorCode error)
        {
            _internal.ShowError(error);
        }
        public void ShowNetworkConnectionError()
        {
            _internal.ShowNetworkConnectionError();
        }

        public void ShowAccountConnectionError()
        {
            _internal.ShowAccountConnectionError();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            InstantiateInternal();
        }

        protected override void OnNullify()
        {
            this._internal = null;
            base.OnNullify();
        }

        private void InstantiateInternal()
        {
            _internal = new SystemMessaging_default();
        }
    }
}
