/*
 * Fills the time attack results screen. It pauses the game and shows the menu, then reads the race
 * data and the current mode's TimeAttackRaceModeModule. From these it writes the track name, the
 * run time and, for a new best, how much faster the run was. ManageNewBestScore picks which
 * UnityEvent fires. Times are read as milliseconds and formatted through NoAllocStringHelper into
 * strings kept by the menu.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Race;
using Drasario.GCU3.Racing;
using Drasario.GCU3.RaceMode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;

using TMPro;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class TimeAttackRaceEndMenu : IContextualizedMenu<TimeAttackRaceEndMenuContext>, IToggleableUI, IHelpBarContent
    {
        [SerializeField] [UniqueIdLinker( typeof( HelpBarElement ) )] private List<UniqueId> _defaultHelpBarElements = new List<UniqueId>();
        
        [SerializeField] private UnityEvent _onNewBestEvent;
        [SerializeField] private UnityEvent _onNoBestEvent;
            
        [SerializeField] private TextMeshProUGUI _timeText;
        [SerializeField] private TextMeshProUGUI _trackNameText;
        [SerializeField] private TextMeshProUGUI _timeGapText;

        private TimeAttackRaceModeModule _timeAttackRaceModeModule;
        
        /// <summary>
        /// Allocated once per menu and passed by reference to the formatter on each showing.
        /// </summary>
        private string _timeStr = NoAllocStringHelper.AllocateNewTimeCounterMMSSUUU( "" );
        private string _timeGapStr = NoAllocStringHelper.AllocateNewTimeCounterMMSSUUU( "" );
        
        public bool IsShown => enabled;
        
        IReadOnlyList<UniqueId> IHelpBarContent.GetHelpBarElementUniqueIds()
        {
            return _defaultHelpBarElements;
        }
        
        public override void Show()
        {
            PauseManager.Instance?.PauseGame();
            base.Show();
            
            GCU3RaceModeHelpers.TryGetGCU3RaceModeData( out GCU3RaceModeData raceModeData );
            
            if ( raceModeData == null )
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>( "This is not a [GCU3RaceModeData] !");
                // The pause and base.Show have already run when this returns, so the texts keep
                // their previous values.
                return;
            }
            
            if ( !GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType( out _timeAttackRaceModeModule ) )
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>( "There is no [TimeAttackRaceModeModule] !");
                return;
            }
            
            UpdateTrackText( raceModeData );
            UpdateTimeText();
            ManageNewBestScore();
        }

        private void ManageNewBestScore()
        {
            // A run faster than the best is a new best with a visible gap; for example, a best of
            // 62000 and a current time of 60500 give "-" followed by 1.5 s.
            if ( _timeAttackRaceModeModule.CurrentTime < _timeAttackRaceModeModule.CurrentBestTime )
            {
                UpdateTimeGapText( );
                _onNewBestEvent?.Invoke();
                return;
            }
            
            // A missing best (zero or less) also counts as a new best, but there is no gap to
            // show.
            if ( _timeAttackRaceModeModule.CurrentBestTime <= 0 )
            {
                _timeGapText.gameObject.SetActive( false );
                _onNewBestEvent?.Invoke();
                return;
            }
            
            // Equal or slower times end here.
            _timeGapText.gameObject.SetActive( false );
            _onNoBestEvent?.Invoke();
        }

        private void UpdateTimeGapText( )
        {
            _timeGapText.gameObject.SetActive( true );

            

            // Best minus current is positive here, because this runs only when the current time is
            // lower.
            var difference = TimeSpan.FromMilliseconds( _timeAttackRaceModeModule.CurrentBestTime - _timeAttackRaceModeModule.CurrentTime );
            NoAllocStringHelper.FormatTimeCounterMMSSUUU( ref _timeGapStr, difference );
            _timeGapText.text = "-" + _timeGapStr;
        }

        private void UpdateTimeText()
        {
            var ts = TimeSpan.FromMilliseconds( _timeAttackRaceModeModule.CurrentTime );
            NoAllocStringHelper.FormatTimeCounterMMSSUUU( ref _timeStr, ts );
            _timeText.text = _timeStr;
        }

        private void UpdateTrackText( GCU3RaceModeData raceModeData )
        {
            var race = raceModeData.Race as GCU3Race;
            // The cast expects a GCU3Race; a null name shows as empty text.
            _trackNameText.text = race.RaceName ?? "";
        }

        public override void Hide()
        {
            PauseManager.Instance?.ResumeGame();
            base.Hide();
        }
    }
}
