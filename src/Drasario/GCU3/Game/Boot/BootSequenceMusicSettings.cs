/*
 * Times a pause between the end of the boot splashes and later boot work, and starts music when
 * the splashes end. The synchronizer subscribes to the boot sequence's step-finished event when it
 * is built. When the splashes step finishes, it unsubscribes, stamps the real time and plays the
 * after-splashes player. The break task finds the scene's boot sequence and, if it is an
 * unfinished GCU3BootSequence, awaits whatever part of the break duration has not yet passed since
 * that stamp.
 */
using UnityEngine;
using System.Threading.Tasks;
using Drasario.Common;
using UnityEngine.Audio;
using Drasario.GCU3.Audio;
using System;
using Drasario.Core.Boot;
using Drasario.Game.Boot;

namespace Drasario.GCU3.Game.Boot
{
    [System.Serializable]
    [UseVisualElements]
    public sealed class BootSequenceMusicSettings
    {
        [SerializeField] private GCU3MusicPlayer _afterSplashesMusicPlayer;
        /// <summary>
        /// Seconds counted from the end of the splashes, not from when the break task starts.
        /// </summary>
        [SerializeField] private float _breakDuration = 1.0f;

        public GCU3MusicPlayer AfterSplashesMusicPlayer => _afterSplashesMusicPlayer;
        public float BreakDuration => _breakDuration;
    }

    public sealed class BootSequenceMusicBreakTask : AsyncOperationTask
    {
        public BootSequenceMusicBreakTask() : base(WaitForBootMusicBreakDuration, "Boot music break")
        { }

        private static async Task WaitForBootMusicBreakDuration()
        {
            // With no instance, another IBootSequence type or a finished sequence, the task
            // completes at once.
            if (BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.TryGetInstance is GCU3BootSequence bootSequence && bootSequence.IsFinished == false)
            {
                await bootSequence.MusicSynchronizer.WaitForRemainingTime();
            }
        }
    }
    
    public sealed class BootSequenceMusicSynchronizer : IDisposable
    {
        private GCU3BootSequence _bootSequence;
        private BootSequenceMusicSettings _settings;
        
        private double _timeSplashesFinished;

        public BootSequenceMusicSynchronizer(GCU3BootSequence bootSequence, BootSequenceMusicSettings settings)
        {
            this._settings = settings;
            this._bootSequence = bootSequence;
            this._bootSequence.StepFinishedEvent += OnStepFinished;
        }

        public void Dispose()
        {
            if (this._bootSequence != null)
            {
                this._bootSequence.StepFinishedEvent -= OnStepFinished;
                this._bootSequence = null;
            }

            this._settings = null;
        }

        private void OnStepFinished(IBootStep obj)
        { 
            if (obj is SplashesStep)
            {
                // Unsubscribing first keeps later steps from reaching this handler, so the music
                // starts only once.
                this._bootSequence.StepFinishedEvent -= OnStepFinished;
                this._timeSplashesFinished = Time.realtimeSinceStartupAsDouble;
                this._settings.AfterSplashesMusicPlayer?.PlayMusic();
            }
        }

        public async Task WaitForRemainingTime()
        {
            // Example: break 1.0 s, splashes ended 0.3 s ago, remaining 0.7 s, so a 700 ms delay.
            // If the splashes have not finished, the stamp is still 0 and the elapsed time is the
            // whole time since startup.
            double durationFromEnd = Time.realtimeSinceStartupAsDouble - this._timeSplashesFinished;
            double remainingTime = this._settings.BreakDuration - durationFromEnd;

            if (remainingTime > 0)
            {
                await Task.Delay((int)(remainingTime * 1000));
            }
        }
    } 
}
