// The settings assets that the root scene's managers hold, as the project holds them, in their plainest
// working form: the priority manager's settings and the game's settings container.
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class Settings
    {
        /// <summary>The priority elements, in the order the priority manager runs them (first is most urgent),
        /// each with the field of the game's priority settings that names it.</summary>
        private static readonly (string label, string field)[] PriorityElements =
        {
            ("Title screen start game", "_showTitleScreenStartGamePriorityParameters"),
            ("Graphics mode selection", "_showGraphicsModeSelectionPriorityParameters"),
            ("Title screen HDR", "_showTitleScreenHDRPriorityParameters"),
            ("CGU", "_showCGUPriorityParameters"),
            ("MyDorvolia", "_showMyDorvoliaPriorityParameters"),
            ("Store content", "_showStoreContentPriorityParameters"),
            ("OnBoarding", "_onBoardingPriorityParameters"),
            ("Go back to title screen", "_goBackToTitleScreenPriorityParameters"),
            ("Go back to performance shop", "_goBackToPerfShopPriorityParameters"),
            ("Load race", "_loadRacePriorityParameters"),
            ("Race intro cinematic", "_startRaceIntroCinematicPriorityParameters"),
            ("Race countdown", "_startRaceCountdownPriorityParameters"),
            ("End race menus", "_showEndRaceMenusPriorityParameters"),
            ("Go to next chapter", "_goToNextChapterPriorityParameters"),
            ("Credits", "_creditsPriorityParameters"),
        };

        private const int GameContext = 1;

        /// <summary>The priority manager's settings: one context, the game, ranking every element.</summary>
        public static ScriptableObject PriorityManagerSettings()
        {
            var elements = new object[PriorityElements.Length];
            var ordered = new object[PriorityElements.Length];
            for (int i = 0; i < PriorityElements.Length; i++)
            {
                elements[i] = F(("_uniqueId", 100 + i), ("_label", PriorityElements[i].label));
                ordered[i] = 100 + i;
            }
            return Asset("Drasario.GCU3.Game.PriorityManagement.PriorityManagerSettings",
                ("_contexts", new object[] { F(("_uniqueId", GameContext), ("_label", "Game")) }),
                ("_elements", elements),
                ("_contextualElementCollections", new object[] { F(("_contextId", GameContext), ("_orderedElements", ordered)) }));
        }

        /// <summary>The game's settings container, holding the priority parameters of each kind of task.</summary>
        public static ScriptableObject GameSettingsContainer()
        {
            var fields = new (string, object)[PriorityElements.Length];
            for (int i = 0; i < PriorityElements.Length; i++)
            {
                fields[i] = (PriorityElements[i].field, F(("_priorityContext", GameContext), ("_priorityElement", 100 + i)));
            }
            return Asset("Drasario.Core.Game.GameSettingsContainer",
                ("_settings", new[] { Asset("Drasario.GCU3.Game.PriorityManagement.GCU3PriorityManagerSettings", fields), RaceSelection.GameControllerSettings() }));
        }
    }
}
