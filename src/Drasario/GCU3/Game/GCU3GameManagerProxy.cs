/*
 * Registers this project's game modes with the core game-mode system. Each GCU3SpecificGameModes
 * key is mapped to details holding the mode's enum name, its game mode class and its settings
 * class. RaceModesList separately names six of the registered modes.
 */
namespace Drasario.GCU3.Game
{
    using System.Collections.Generic;
    using Common;
    using Core.Game;
    using Drasario.Racing.Game;

    public class GCU3GameManagerProxy : IGameManagerProxy, IProjectProxy
    {
        /// <summary>
        /// Assigning through the indexer overwrites any existing entry for a key instead of
        /// throwing as Add would, so repeated calls are harmless. The method is virtual, so
        /// subclasses can add or replace entries.
        /// </summary>
        public virtual void PopulateHandledGameModes(ref SortedDictionary<ProjectSpecificGameMode, ProjectSpecificGameModeDetails> handledGameModes)
        {
            // The title screen registers no settings type.
            handledGameModes[GCU3SpecificGameModes.TitleScreen] = new ProjectSpecificGameModeDetails(GCU3GameModes.TitleScreen.ToString(), typeof(GCU3.Game.TitleScreen.TitleScreenGameMode), null);

            handledGameModes[GCU3SpecificGameModes.CarDealer] = new ProjectSpecificGameModeDetails(GCU3GameModes.CarDealer.ToString(), typeof(GCU3.GameModes.CarDealerGameMode), typeof(GCU3.GameModes.CarDealer.CarDealerGameModeSettings));
            handledGameModes[GCU3SpecificGameModes.PerformanceShop] = new ProjectSpecificGameModeDetails(GCU3GameModes.PerformanceShop.ToString(), typeof(GCU3.Game.PerformanceShop.PerformanceShopGameMode), typeof(GCU3.Game.PerformanceShop.PerformanceShopGameModeSettings));

            // All race modes from here on share RaceModeSettings as their settings type.
            handledGameModes[GCU3SpecificGameModes.Countdown] = new ProjectSpecificGameModeDetails(GCU3GameModes.Countdown.ToString(), typeof(GCU3.Race.CountdownRaceMode), typeof(RaceModeSettings));

            handledGameModes[GCU3SpecificGameModes.Test] = new ProjectSpecificGameModeDetails(GCU3GameModes.Test.ToString(), typeof(TestRaceMode), typeof(RaceModeSettings));

            handledGameModes[GCU3SpecificGameModes.Classic] = new ProjectSpecificGameModeDetails(GCU3GameModes.Classic.ToString(), typeof(GCU3.RaceMode.ClassicRaceMode), typeof(RaceModeSettings));

            handledGameModes[GCU3SpecificGameModes.Duel] = new ProjectSpecificGameModeDetails(GCU3GameModes.Duel.ToString(), typeof(GCU3.Race.DuelRaceMode), typeof(RaceModeSettings));

            handledGameModes[GCU3SpecificGameModes.TimeAttack] = new ProjectSpecificGameModeDetails(GCU3GameModes.TimeAttack.ToString(), typeof(GCU3.RaceMode.TimeAttackRaceMode), typeof(RaceModeSettings));

            handledGameModes[GCU3SpecificGameModes.GentleRun] = new ProjectSpecificGameModeDetails(GCU3GameModes.GentleRun.ToString(), typeof(GCU3.Race.GentleRunRaceMode), typeof(RaceModeSettings));

            handledGameModes[GCU3SpecificGameModes.FreeRoaming] = new ProjectSpecificGameModeDetails(GCU3GameModes.FreeRoaming.ToString(), typeof(GCU3.Race.FreeRoamingRaceMode), typeof(RaceModeSettings));
        }

        /// <summary>
        /// Fixed at type load, in this order. Test, TitleScreen, CarDealer and PerformanceShop are
        /// registered but are not listed here.
        /// </summary>
        public static readonly IReadOnlyList<ProjectSpecificGameMode> RaceModesList = new List<ProjectSpecificGameMode>()
        {
            GCU3SpecificGameModes.Countdown,
            GCU3SpecificGameModes.Classic,
            GCU3SpecificGameModes.Duel,
            GCU3SpecificGameModes.TimeAttack,
            GCU3SpecificGameModes.GentleRun,
            GCU3SpecificGameModes.FreeRoaming,
        };
    }
}
