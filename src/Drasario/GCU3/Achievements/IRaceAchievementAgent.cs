/*
 * Base for achievement agents that follow races. On construction it subscribes to the game mode
 * manager's start and stop events. When a started mode is an IGCU3RaceMode other than
 * FreeRoamingRaceMode, it also hooks that mode's race start and finish events. Subclasses override
 * OnRaceStarted, which looks up the hero racer, and OnRaceFinished(bool). When the achievement
 * unlocks or the agent is disposed, the game mode subscriptions and those on the current race mode
 * are removed.
 */
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.GCU3.Race;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    internal abstract class IRaceAchievementAgent : IAchievementAgent
    {

        private IRacer _heroRacer = null;
        protected IRacer HeroRacer => _heroRacer;

        /// <summary>
        /// Holds the most recently started mode as an IGCU3RaceMode, or null when that mode is
        /// another kind; it is not cleared when the mode stops.
        /// </summary>
        private IGCU3RaceMode _raceMode = null;
        protected IGCU3RaceMode RaceMode => _raceMode;


        /// <summary>
        /// Subscribes immediately, so GameModeManager.Instance must exist before any race agent is
        /// constructed.
        /// </summary>
        internal IRaceAchievementAgent(AchievementParameter achievementParameter) : base(achievementParameter)
        {
            GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
            GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
        }

        /// <summary>
        /// Unsubscribing from a race mode whose events were never hooked, such as free roaming, has
        /// no effect, because removing an unadded C# event handler is a no-op.
        /// </summary>
        public override void Dispose()
        {
            UnregisterGameModeEvents();
            UnregisterRaceModeEvents();

            _raceMode = null;
            base.Dispose();
        }

        /// <summary>
        /// After unlocking, the agent stops receiving game mode and race callbacks but stays in the
        /// manager's lists until it is disposed.
        /// </summary>
        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();

            UnregisterGameModeEvents();
            UnregisterRaceModeEvents();
        }

        private void UnregisterGameModeEvents()
        {
            // Skips unsubscribing when GameModeManager has no instance, so Instance is not touched
            // during teardown.
            if (!GameModeManager.HasInstance)
            {
                return;
            }

            GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
        }


        private void UnregisterRaceModeEvents()
        {
            if (_raceMode == null)
            {
                return;
            }

            // Unregister an event.
            _raceMode.RaceStarted -= OnRaceStarted;
            _raceMode.RaceFinished -= OnRaceFinished;
        }


        /// <summary>
        /// A failed hero lookup is only logged; HeroRacer is then null.
        /// </summary>
        protected virtual void OnRaceStarted()
        {
            // Retrieve the hero racer.
            if (!GCU3RaceModeHelpers.TryRetrieveHero(out _heroRacer))
            {
                // We failed to retrieve the hero racer.
                IDrasarioLogger.LogError<GCU3AchievementLoggerTag>(GetType().Name, "Failed to retrieve a IRacer for the hero.", null);
                return;
            }
        }

        /// <summary>
        /// The default does nothing; gaveUp carries the race's give-up flag through from the
        /// adapter below.
        /// </summary>
        protected virtual void OnRaceFinished(bool gaveUp)
        {

        }

        private void OnGameModeStarted(IGameMode gameMode)
        {
            _raceMode = gameMode as IGCU3RaceMode;
            if (_raceMode == null)
            {
                return;
            }

            // In free roaming, _raceMode stays assigned but no race events are hooked, so neither
            // race callback fires.
            if (_raceMode is FreeRoamingRaceMode)
            {
                return;
            }

            _raceMode.RaceStarted += OnRaceStarted;
            _raceMode.RaceFinished += OnRaceFinished;
        }

        private void OnGameModeStopped(IGameMode mode)
        {
            // Unhooks from the mode that is passed in rather than from _raceMode.
            if (mode is IGCU3RaceMode raceMode)
            {
                raceMode.RaceStarted -= OnRaceStarted;
                raceMode.RaceFinished -= OnRaceFinished;
            }
        }

        /// <summary>
        /// Matches the race mode's two-argument RaceFinished signature and discards the float.
        /// </summary>
        private void OnRaceFinished(bool gaveUp, float _)
        {
            OnRaceFinished(gaveUp);
        }
    }
}
