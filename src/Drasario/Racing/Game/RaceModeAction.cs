/*
 * Actions offered from race mode: go to the perfshop, retry, or quit.
 */
namespace Drasario.Racing.Game
{
    public enum RaceModeAction
    {
        GoToPerfshop,
        Retry,
        Quit
    }
}
