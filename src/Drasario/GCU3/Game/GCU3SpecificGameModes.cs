/*
 * Static identifiers for this project's game modes, each wrapping a number. The numbers are
 * grouped: 10 for the title screen, the 40s for the two shop modes, and the 60s for race modes.
 * The proxy uses these values as dictionary keys, so each one must stay distinct.
 */
namespace Drasario.GCU3.Game
{
    using Core.Game;

    public static class GCU3SpecificGameModes
    {
        public static readonly ProjectSpecificGameMode TitleScreen = new ProjectSpecificGameMode(10);

        public static readonly ProjectSpecificGameMode CarDealer = new ProjectSpecificGameMode(40);
        public static readonly ProjectSpecificGameMode PerformanceShop = new ProjectSpecificGameMode(41);

        public static readonly ProjectSpecificGameMode Countdown = new ProjectSpecificGameMode(60);
        public static readonly ProjectSpecificGameMode Test = new ProjectSpecificGameMode(62);
        public static readonly ProjectSpecificGameMode Classic = new ProjectSpecificGameMode(63);
        public static readonly ProjectSpecificGameMode Duel = new ProjectSpecificGameMode(64);
        public static readonly ProjectSpecificGameMode TimeAttack = new ProjectSpecificGameMode(65);
        public static readonly ProjectSpecificGameMode GentleRun = new ProjectSpecificGameMode(66);
        public static readonly ProjectSpecificGameMode FreeRoaming = new ProjectSpecificGameMode(67);
    }
}
