/*
 * Runs the pre-race countdown as a menu. Play shows the menu, hides every player racer's HUD and
 * plays the countdown timeline. It then waits for the director's stopped signal before restoring
 * the HUDs, hiding itself and calling the caller's callback. The wait is a TaskCompletionSource
 * completed by the director's stopped event, so any stop of the director, early or not, ends the
 * countdown. Pause and Resume forward to the director, and FireCountDown passes a sensor signal to
 * the game mode's CountdownModule.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.RaceMode;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.Race.UI
{
    public sealed class RaceCountDownMenu : IMenu, IToggleableUI
    {
        [SerializeField]
        [Header("Countdown")]
        private PlayableDirector _playableDirector = null;

        [SerializeField]
        private CanvasGroup _group = null;

        
        /// <summary>
        /// Non-null only while Play is awaiting the director; the stopped handler completes it.
        /// </summary>
        private TaskCompletionSource<bool> _countdownCompletionSource = null;

        /// <summary>
        /// Player racers, fetched by ToggleHud on first use and reused after that.
        /// </summary>
        private List<IRacer> _racers = null;
        
        public bool IsShown => Enabled;
        
        protected override void OnDestroy()
        {
            if (_playableDirector != null)
            {
                // Removes the stopped handler that Awake subscribed.
                _playableDirector.stopped -= OnPlayableDirectorStopped;
            }

            _countdownCompletionSource = null;
            if (_racers != null)
            {
                _racers.Clear();
                _racers = null;
            }
            
            base.OnDestroy();
        }

        protected override void Awake()
        {
            base.Awake();
            if (_playableDirector != null)
            {
                _playableDirector.stopped += OnPlayableDirectorStopped;
            }

            _racers = new List<IRacer>();
        }

        public override void Show()
        {
            base.Show();
            // Alpha is set after the base show so the group becomes visible; Hide clears alpha
            // before the base hide.
            _group.alpha = 1f;
        }

        public override void Hide()
        {
            _group.alpha = 0f;
            base.Hide();
        }

        /// <summary>
        /// async void: exceptions are not observed by the caller. With a director the callback runs once
        /// it has stopped; without one, on the next frame.
        /// </summary>
        public async void Play(Action onCountdownFinishedAction)
        {
            Show();
            ToggleHud(false);

            if (_playableDirector != null)
            {
                // Wait until the countdown is finished
                _countdownCompletionSource = new TaskCompletionSource<bool>();
                _playableDirector.Play();
                await _countdownCompletionSource.Task;
                _countdownCompletionSource = null;
            }
            else
            {
                // Nothing to count down: it finishes on the next frame, after the caller's started event.
                await Task.Yield();
            }

            Stop();
            
            onCountdownFinishedAction?.Invoke();
        }
        
        private void Stop()
        {            
            // The HUDs are restored before the menu hides, so the callback in Play runs with the
            // race HUD already visible.
            ToggleHud(true);
            Hide();
        }
        
        public void Pause()
        {
            if (_playableDirector != null)
            {
                _playableDirector.Pause();
            }
        }

        public void Resume()
        {
            if (_playableDirector != null)
            {
                _playableDirector.Resume();
            }
        }
        
        public void FireCountDown()
        {
            var gameMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>
                .Instance
                .CurrentGameMode;
            // If the game mode has no CountdownModule, nothing happens.
            if (!gameMode.TryGetFirstModuleOfType(out CountdownModule countdownModule)) return;
            countdownModule.OnCountdownSensorFired();
        }

        private void OnPlayableDirectorStopped(PlayableDirector playableDirector)
        {
            // Game may stop countdown before the end
            _countdownCompletionSource?.TrySetResult(true);
        }
        
        private void ToggleHud(bool show)
        {
            // Racers are fetched lazily. If the list is still empty and there is no
            // RacersManagementModule, no HUD is toggled.
            if (_racers.Count <= 0)
            {
                var gameMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>
                    .Instance
                    .CurrentGameMode;
                if (!gameMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule)) return;
                racersManagementModule.GetPlayerRacers(ref _racers);
            }
            
            if (show)
            {
                var count = _racers.Count;
                for (var i = 0; i < count; i++)
                {
                    var racer = _racers[i];
                    // Racers whose race UI has no GCU3RaceHudMenu are skipped.
                    if (!racer.View.RaceUIGameObject.TryGetComponent(out GCU3RaceHudMenu hudMenu)) continue;

                    // Only HUDs in the opposite state are toggled, so Show is never called on an
                    // enabled HUD.
                    if (!hudMenu.Enabled)
                    {
                        hudMenu.Show();
                    }
                }
            }
            else
            {
                var count = _racers.Count;
                for (var i = 0; i < count; i++)
                {
                    var racer = _racers[i];
                    if (!racer.View.RaceUIGameObject.TryGetComponent(out GCU3RaceHudMenu hudMenu)) continue;

                    if (hudMenu.Enabled)
                    {
                        // The same rule applies when hiding: only enabled HUDs are hidden.
                        hudMenu.Hide();
                    }
                }
            }
        }
    }
}
