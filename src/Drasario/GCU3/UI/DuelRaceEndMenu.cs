/*
 * Shows the results at the end of a duel. Show pauses the game, finds the duel and
 * racer-management modules and chooses whose outcome to present. It then fills in the winner's
 * remaining life, the track name and a localised outcome text, and Hide resumes the game. With one
 * human player, that player's data is used; with several, the first winning player's data is used,
 * and the P1 or P2 icon shows whether the first listed player won.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using TMPro;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

using Drasario.GCU3.Race;
using Drasario.GCU3.Racing;

namespace Drasario.GCU3.UI
{
   [UseVisualElements]
   public class DuelRaceEndMenu : IContextualizedMenu<DuelRaceEndMenuContext>, IToggleableUI, IHelpBarContent
   {
      [SerializeField]
      private UnityEvent _onWinEvent;
      [SerializeField]
      private UnityEvent _onLoseEvent;

      [SerializeField]
      private TextMeshProUGUI _winnerLifeText;
      [SerializeField]
      private TextMeshProUGUI _trackNameText;

      [Header("Outcome text")]
      [SerializeField]
      private LocalizedTextMeshPro _outcomeTextMeshPro;
      [SerializeField]
      private Image _p1Icon;
      [SerializeField]
      private Image _p2Icon;
      [SerializeField]
      private LocalizedString _winText;
      [SerializeField]
      private LocalizedString _loseText;
      [SerializeField]
      private LocalizedString _greatText;
      [SerializeField]
      private LocalizedString _perfectText;

      [SerializeField][UniqueIdLinker(typeof(HelpBarElement))]
      private List<UniqueId> _defaultHelpBarElements = new List<UniqueId>();

      /// <summary>
      /// Created in Awake and reused across Show calls; Show clears it before refilling it with the
      /// human racers.
      /// </summary>
      private List<IRacer> _racers;

      // Properties
      public bool IsShown => enabled;

      // Unity Calls
      protected override void Awake()
      {
         base.Awake();
         _racers = new List<IRacer>();
      }

      // Methods
      public override void Show()
      {
         // Hide resumes the game, so Show and Hide are expected to be called in pairs.
         if(TrueSingleton<PauseManager>.HasInstance)
         {
            TrueSingleton<PauseManager>.Instance.PauseGame();
         }

         base.Show();

         IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;
         GCU3.Race.GCU3RaceModeHelpers.TryGetGCU3RaceModeData(out GCU3RaceModeData raceModeData);
         GCU3.Racing.GCU3Race gcu3Race = raceModeData?.Race as GCU3.Racing.GCU3Race;

         // Returning here leaves the menu shown and the game paused, with no outcome filled in.
         if (raceModeData == null)
         {
            IDrasarioLogger.LogError<GCU3Tags.RaceModes.Duel>("This is not a [GCU3RaceModeData] !");
            return;
         }
         
         if (!gameMode.TryGetFirstModuleOfType<Drasario.GCU3.Race.DuelRaceModeModule>(out DuelRaceModeModule duelRaceModeModule))
         {
            IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [CountdownRaceModeModule] in this gamemode !");
            return;
         }
         // May be null; it feeds only the life percentage, which falls back to 0.
         RacerDuelDatas winnerDuelData = duelRaceModeModule.GetWinnerDuelData();
         RacerDuelDatas playerDuelDatas = null;

         // Get player (s)
         if (!gameMode.TryGetFirstModuleOfType<RacersManagementModule>(out RacersManagementModule raceManagementModule))
         {
            IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [RacersManagementModule] in this gamemode !");
            return;
         }

         _racers.Clear();
         raceManagementModule.GetPlayerRacers(ref _racers);
         // True when there is more than one human player.
         bool isMultiplayer = _racers.Count > 1;

         if (_racers.Count > 1)
         {
            // In multiplayer, the outcome shown is the winning human's; if no human has won,
            // playerDuelDatas stays null and Show stops at the check below.
            foreach (IRacer player in _racers)
            {
               RacerDuelDatas playerDatas = duelRaceModeModule.GetDuelRacerFromID(player.Id);
               if (playerDatas.HasWin)
               {
                  playerDuelDatas = playerDatas;
                  break;
               }
            }
         }
         else
         {
            IRacer player = _racers[0];
            playerDuelDatas = duelRaceModeModule.GetDuelRacerFromID(player.Id);
         }

         if (playerDuelDatas == null)
         {
            IDrasarioLogger.LogError<GCU3Tags.RaceModes>("Could no find a player's [RacerDuelDatas] !");
            return;
         }
         

         if (isMultiplayer)
         {
            // The P1 icon shows when the first listed player won, otherwise the P2 icon.
            bool hasWin = duelRaceModeModule.GetDuelRacerFromID(_racers[0].Id).HasWin;
            _p1Icon?.gameObject.SetActive(hasWin);
            _p2Icon?.gameObject.SetActive(!hasWin);
         }
         else
         {
            _p1Icon?.gameObject.SetActive(false);
            _p2Icon?.gameObject.SetActive(false);
         }

         if (playerDuelDatas.HasWin)
         {
            _onWinEvent?.Invoke();
         }
         else
         {
            _onLoseEvent?.Invoke();
         }

         // Example: a winner with 45 of 60 life gives 75%.
         float winnerLifePercentage = winnerDuelData != null ? winnerDuelData.PlayerLife / winnerDuelData.TotalLife * 100.0f : 0.0f;

         _winnerLifeText.text = ComputeWinnerLifeText(winnerLifePercentage);
         _trackNameText.text = gcu3Race?.RaceName ?? "";
         AdaptOutcomeText(playerDuelDatas, winnerLifePercentage);
      }
      public override void Hide()
      {
         if (TrueSingleton<PauseManager>.HasInstance)
         {
            TrueSingleton<PauseManager>.Instance.ResumeGame();
         }
         base.Hide();
      }
      private string ComputeWinnerLifeText(float winnerLifePercentage)
      {
         // Values under 1% round up, so a winner with 0.3% life reads 1% rather than 0%. A value
         // of 0 stays 0%, and 62.4 rounds to 62%.
         int roundedWinnerLifePercentage = winnerLifePercentage < 1.0f ? Mathf.CeilToInt(winnerLifePercentage) : Mathf.RoundToInt(winnerLifePercentage);

         return string.Format("{0}%", roundedWinnerLifePercentage);
      }
      private void AdaptOutcomeText(RacerDuelDatas duelDatas, float winnerLifePercentage)
      {
         if (duelDatas.HasWin)
         {
            // A winner at 100% life gets the perfect text and one at 10% or less the great text; a
            // losing player gets the lose text whatever the percentage.
            if (winnerLifePercentage >= 100.0f)
            {
               _outcomeTextMeshPro.SetUniqueId(_perfectText.Identifier);
            }
            else if (winnerLifePercentage <= 10.0f)
            {
               _outcomeTextMeshPro.SetUniqueId(_greatText.Identifier);
            }
            else
            {
               _outcomeTextMeshPro.SetUniqueId(_winText.Identifier);
            }
         }
         else
         {
            _outcomeTextMeshPro.SetUniqueId(_loseText.Identifier);
         }
      }

      // IHelpBarContent Interface
      IReadOnlyList<UniqueId> IHelpBarContent.GetHelpBarElementUniqueIds()
      {
         return _defaultHelpBarElements;
      }
   }
}
