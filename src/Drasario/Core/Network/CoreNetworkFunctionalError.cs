/*
 * Lists network error codes with explicit numbers, from OFFLINE at 0 to BANNED_USER at 9999.
 */
namespace Drasario.Core.Network
{
    public enum CoreNetworkFunctionalError
    {
        OFFLINE = 0,
        WRONG_STATE = 1,
        RETRYABLE = 100,
        SERVER_IN_MAINTENANCE = 111,
        DUPLICATE_SESSION = 8888,
        OBSOLETE_CLIENT_VERSION = 9997,
        LOGIN_DOES_NOT_EXIST = 9998,
        BANNED_USER = 9999
    }
}
