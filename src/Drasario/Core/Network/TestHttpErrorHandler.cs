/*
 * Treats any status other than 200, and any request not flagged successful, as an error; loading
 * error definitions is left to the base handler.
 */
using Drasario.Libraries.Network;

namespace Drasario.Core.Network
{
    public class TestHttpErrorHandler : HttpErrorHandler
    {
        public override void LoadErrors(UnityEngine.TextAsset errorFile)
        {
            base.LoadErrors(errorFile);
        }

        public override bool RaiseError(uint errorCode)
        {
            return (errorCode != 200);
        }

        public override bool RaiseError(AbstractHttpRequest request)
        {
            if(!request.IsSuccess) return true;
            return false;
        }
    }
}
