/*
 * Unlocks when the hero wins a career-mode race without giving up and without any collision. Race
 * start resets the collision flag and records whether the race is in career mode. Only in career
 * mode does it subscribe to the collision event of the hero's CarDynamics, and the first collision
 * sets the flag and unsubscribes. Race finish checks career mode, give-up, the race mode's win
 * result and the flag, in that order.
 */
namespace Drasario.GCU3.Achievements
{
    using Drasario.GCU3.Game;
    using Drasario.GCU3.GameModes;
    using Drasario.Vehicle;
    using Drasario.Core.Game;
    using Drasario.Common;

    /// <summary>
    /// <see cref="IAchievementAgent"/> implementation.<br/>
    /// The player has won a race in career mode without collision.
    /// </summary>
    internal sealed class WinRaceWithoutCollisionAchievement : IRaceAchievementAgent
    {
        #region Private Fields

        /// <summary>
        /// Set at race start and read at finish, so a finish is judged by the mode recorded when
        /// the race began.
        /// </summary>
        private bool _isInCareerMode;
        /// <summary>
        /// Set by the first collision of a race and reset at each race start.
        /// </summary>
        private bool _hasCollide;
        private CarDynamics _heroCarDynamics;

        #endregion

        #region Constructors

        internal WinRaceWithoutCollisionAchievement(AchievementParameter achievementParameter) : base(achievementParameter) { }

        #endregion

        #region Private Methods

        private void UnregisterCollisionEvent()
        {
            if (_heroCarDynamics != null)
            {
                _heroCarDynamics.CollisionEventHandler -= HandleCollisionEventHandler;
            }
        }

        #endregion

        #region IDisposable

        public override void Dispose()
        {
            UnregisterCollisionEvent();

            _heroCarDynamics = null;

            base.Dispose();
        }

        #endregion

        #region IRacerAchievementAgent

        protected override void OnRaceStarted()
        {
            base.OnRaceStarted();

            // The reset comes before the career check, so a non-career race also clears the flag.
            _hasCollide = false;
            _isInCareerMode = GCU3GameModeHelper.IsInCareerMode();

            if (!_isInCareerMode)
            {
                IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.WithRaceWithoutCollisionAchievementTag>(GetType().Name, "The race is not in a career mode. Ignore this achievement.");
                return;
            }
            // The field keeps this race's dynamics so the handler can be removed on collision,
            // unlock or Dispose.
            _heroCarDynamics = HeroRacer.VehicleActor.DynamicsModule.Dynamics as CarDynamics;
            _heroCarDynamics.CollisionEventHandler += HandleCollisionEventHandler;
        }

        private void HandleCollisionEventHandler(Drasario.Physics.Dynamics.CollisionEventArgs collisionEventArgs)
        {
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.WithRaceWithoutCollisionAchievementTag>(GetType().Name, 
                "Handle Collision for hero vehicle\n" +
                $"{collisionEventArgs}");
            // One collision is enough to fail the race, so the handler removes itself and later
            // collisions in this race do not reach it.
            _hasCollide = true;
            if (_heroCarDynamics != null)
            {
                _heroCarDynamics.CollisionEventHandler -= HandleCollisionEventHandler;
            }
        }

        protected override void OnRaceFinished(bool gaveUp)
        {
            base.OnRaceFinished(gaveUp);

            if (!_isInCareerMode)
            {
                return;
            }

            if (gaveUp)
            {
                IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.WithRaceWithoutCollisionAchievementTag>(GetType().Name, "The player gave up the race.");
                return;
            }

            // Casts the current game mode to IGCU3RaceMode and asks it whether the race mode was
            // won.
            if (!(BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as IGCU3RaceMode).HasWinRaceMode())
            {
                IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.WithRaceWithoutCollisionAchievementTag>(GetType().Name, "The player finish the race but loses it.");
                return;
            }

            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.WithRaceWithoutCollisionAchievementTag>(GetType().Name, $"The player won the race mode without collision = {!_hasCollide}"); 
            // A collision anywhere in the race blocks the unlock, even when the race was won.
            if (_hasCollide)
            {
                return;
            }
            UnlockAchievement();
        }

        /// <summary>
        /// Detaches the collision handler after a confirmed unlock.
        /// </summary>
        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();
            UnregisterCollisionEvent();
        }

        #endregion
    }
}
