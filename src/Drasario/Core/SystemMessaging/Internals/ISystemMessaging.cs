/*
 * Declares error display: CanShowError to ask whether an error can be shown, ShowError for a
 * result or an error code, and two connection-error variants.
 */
using Drasario.Core.SystemMessaging.Internals;

namespace Drasario.Core.SystemMessaging
{
    namespace Internals
    {
        public interface ISystemMessaging
        {
            bool CanShowError();
            void ShowError(IResult result);
            void ShowError(IErrorCode error);
            void ShowNetworkConnectionError();
            void ShowAccountConnectionError();
        }
    }
}
