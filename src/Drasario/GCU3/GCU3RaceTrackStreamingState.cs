/*
 * A game-mode state that streams the race track behind a black fade. The first entry ends the
 * state at once and sets _retry. Each later entry pauses the game and shows the black fade; when
 * the fade-in finishes, it resumes the game and starts streaming through the
 * GCU3TrackManagementModule, ending the state when streaming finishes. Leaving the state resumes
 * the game if this state paused it, and hides the fade.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.UI;

namespace Drasario.GCU3
{
    public sealed class GCU3RaceTrackStreamingState : IGameModeFsmState
    {
        private IGCU3RaceMode _raceMode = null;

        private BlackFadeMenuPlayer _blackFadeMenuPlayer = null;

        /// <summary>
        /// Records whether this state paused the game, so PauseGame and ResumeGame are each called
        /// once per pause.
        /// </summary>
        private bool _pauseRequested = false;

        private bool _retry = false;

        public GCU3RaceTrackStreamingState(int stateId, IGameMode gameMode, int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {
            // This is a direct cast, so a game mode that does not implement IGCU3RaceMode throws
            // InvalidCastException here.
            _raceMode = (IGCU3RaceMode)gameMode;
            _retry = false;
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            if (_retry)
            {
                RequestPause();

                _blackFadeMenuPlayer = CommonMenusManager.Instance.BlackFadeMenuPlayer;
                _blackFadeMenuPlayer.FadeInFinished += OnBlackFadeMenuShowed;

                _blackFadeMenuPlayer.ShowMenu();
            }
            else
            {
                // Only the first entry takes this branch; _retry is never reset, so every later
                // entry streams.
                _retry = true;
                RequestStateEnd();
            }
        }

        public override void OnExitState()
        {
            BaseUninit();

            base.OnExitState();
        }

        private void StartTrackStreaming()
        {
            // If there is no track management module, or the first one is not a
            // GCU3TrackManagementModule, the state ends without streaming.
            if (GameMode.TryGetFirstModuleOfType(out ITrackManagementModule trackManager) == false
                || !(trackManager is GCU3TrackManagementModule gcu3TMM))
            {
                RequestStateEnd();
                return;
            }

            // The handler is attached before the warmup executes, so it is in place even if
            // streaming finishes during Execute.
            gcu3TMM.TrackStreamingFinished += OnTrackStreamingFinished;

            _raceMode.ScheduleTrackStreamingWarmup().Execute();
        }

        private void BaseUninit()
        {
            RemovePause();

            if (_blackFadeMenuPlayer != null)
            {
                _blackFadeMenuPlayer.FadeInFinished -= OnBlackFadeMenuShowed;
                _blackFadeMenuPlayer.HideMenu();

                _blackFadeMenuPlayer = null;
            }
        }

        private void OnTrackStreamingFinished()
        {
            if (GameMode.TryGetFirstModuleOfType(out ITrackManagementModule trackManager))
            {
                if (trackManager is GCU3TrackManagementModule gcu3TMM)
                {
                    gcu3TMM.TrackStreamingFinished -= OnTrackStreamingFinished;
                }
            }

            RequestStateEnd();
        }

        private void OnBlackFadeMenuShowed()
        {
            if (_blackFadeMenuPlayer != null)
            {
                _blackFadeMenuPlayer.FadeInFinished -= OnBlackFadeMenuShowed;
            }

            // The game resumes before streaming starts, so streaming runs unpaused while the fade
            // stays shown until exit.
            RemovePause();
            StartTrackStreaming();
        }

        private void RequestPause()
        {
            if (_pauseRequested == false)
            {
                _pauseRequested = true;
                PauseManager.Instance.PauseGame();
            }
        }

        private void RemovePause()
        {
            // When no PauseManager instance exists, the resume is skipped and the flag stays set.
            if (_pauseRequested && PauseManager.HasInstance)
            {
                _pauseRequested = false;
                PauseManager.Instance.ResumeGame();
            }
        }
    }
}
