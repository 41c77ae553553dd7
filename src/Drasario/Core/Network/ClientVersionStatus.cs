/*
 * Lists client version check states; UnChecked is zero, the default.
 */
namespace Drasario.Core.Network
{
    public enum ClientVersionStatus
    {
        UnChecked,
        CheckFail,
        UpToDate,
        NewVersionOnServer,
        NewVersionOnClient
    }
}
