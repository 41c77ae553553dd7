/*
 * Fallback messaging backend that cannot show anything. CanShowError reports false and every Show
 * method throws NotSupportedException, so any Show call must be preceded by a CanShowError check.
 */
using System;
using UnityEngine;

namespace Drasario.Core.SystemMessaging.Internals
{
    public class SystemMessaging_default : ISystemMessaging
    {
        public bool CanShowError()
        {
            return false;
        }

        public void ShowError(IResult result)
        {
            throw new NotSupportedException();
        }

        public void ShowError(IErrorCode error)
        {
            throw new NotSupportedException();
        }

        public void ShowNetworkConnectionError()
        {
            throw new NotSupportedException();
        }

        public void ShowAccountConnectionError()
        {
            throw new NotSupportedException();
        }
    }
}
