/*
 * Configures the GCU3 boot. Awake fills the ordered step list that the base class runs, then
 * creates the music synchronizer with the title-screen music settings. The steps go from
 * main-thread setup through database and blob asset loading, store services, store sign-in and
 * save mounting, to splashes, persistent panels, onboarding and game start. The synchronizer is
 * built in the same Awake because it listens for the SplashesStep in this list to finish. When the
 * sequence ends, OnSequenceFinished runs the native popup hook.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Boot;
using Drasario.Core.DOTS;
using Drasario.Core.Savegame;
using Drasario.Game.Boot;
using Drasario.Game.OnBoarding;
using Drasario.Store.Leaderboard;
using Drasario.StoreAchievement;
using Drasario.StoreCommon;
using Drasario.StoreContent;
using System.Collections.Generic;
using UnityEngine;
using SaveGCU3StoreSignInBootStep = Drasario.GCU3.Game.Boot.GCU3StoreSignInBootStep;

namespace Drasario.GCU3.Game.Boot
{
    using static GCU3Tags.Booting;
    using static GCU3Tags.Leaderboards;

    /// <summary>
    /// <see cref="IBootSequence"/> implementation for the GCU3 game.
    /// </summary>
    public sealed class GCU3BootSequence : IBootSequence
    {
        #region Serialized
        [SerializeField] SplashesStepParameters _splashesStepParameters = null;
        /// <summary>
        /// Given to the music synchronizer: its player starts when the splashes finish, and its
        /// break duration sets how long BootSequenceMusicBreakTask waits.
        /// </summary>
        [SerializeField] private BootSequenceMusicSettings _titleScreenMusicSettings = new BootSequenceMusicSettings();

        /// <summary>
        /// Each store asset below feeds one service initializer of the StoreBootstep built in
        /// Awake.
        /// </summary>
        [Header("Stores")]
        [SerializeField] private LeaderboardSettingsSerializedDatabase _leaderboardsSettingsDatabase = null;
        [SerializeField] private LoginSettingsSerializedDatabase _loginSettingsSerializedDatabase = null;
        [SerializeField] private ContentStoreParameters _contentStoreParameters = null;
        [SerializeField] private DefaultStoreAchievementsParameters _storeAchievementsParameters;
        #endregion

        #region Vars
        // Steps after the main thread is initialized
        private List<IBootStep> _stepQueue;
        private BootSequenceMusicSynchronizer _musicSynchronizer;
        #endregion

        #region Getters

        /// <summary>
        /// Null until Awake fills it.
        /// </summary>
        protected override List<IBootStep> StepQueue => _stepQueue;
        #endregion
        /// <summary>
        /// Read by BootSequenceMusicBreakTask to await the remaining break time.
        /// </summary>
        public BootSequenceMusicSynchronizer MusicSynchronizer => _musicSynchronizer;
        #region Methods

        protected override void Awake()
        {
            base.Awake();

            // List order is run order. The sign-in step looks up the store's login service, so it
            // follows the StoreBootstep that runs the login initializer. The splashes step must be
            // in this list for the music to start.
            _stepQueue = new List<IBootStep>
            {
                new SetMainThreadStep(),
                
                // Load databases
                new DatabaseLoadingStep(),
                new BlobAssetBootStep(),
                
                
                // Init storeS
                new StoreBootstep(new IStoreServiceInitializer[]
                {
                    new LoginStoreServiceInitializer(_loginSettingsSerializedDatabase),
                    new LeaderboardServiceInitializer(_leaderboardsSettingsDatabase),
                    new ContentStoreServiceInitializer(_contentStoreParameters),
                    new AchievementServiceInitializer(_storeAchievementsParameters),
                    
                }),
                new SaveGCU3StoreSignInBootStep(),
                
                // Init save
                new GCU3SaveBootStep(),

                // Start splashes
                new SplashesStep(_splashesStepParameters, false),

                // Load persistent UI
                new PersistentPanelsLoaderBootStep(transform),

                new OnBoardingInitializeStep(),
                
                // Disable boot system
                new StartGameStep()
            };

            // Subscribes to StepFinishedEvent, so it has to exist before the sequence reaches the
            // SplashesStep.
            _musicSynchronizer = new BootSequenceMusicSynchronizer(this, _titleScreenMusicSettings);
        }
        
        protected override void OnSequenceFinished()
        {
            EnableNativePopup();
        }

        private void EnableNativePopup()
        {
        }
        #endregion
    }
}
