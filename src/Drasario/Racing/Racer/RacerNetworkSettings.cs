/*
 * Racer network scopes: local, remote or all clients; Count (3) is the number of scopes.
 */
namespace Drasario.Racing.Racer
{
    public enum RacerNetworkSettings
    {
        Local,
        Remote,
        AllClients,
        Count
    }
}
