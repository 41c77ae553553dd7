/*
 * Builds and owns one GameCenterAchievement for each achievement the player has not completed.
 * Initialize picks the Apple provider on Apple devices and the default provider elsewhere, then
 * starts an unawaited load. That load reads the achievement catalog first, then the player's
 * platform achievements and the platform descriptions, which are matched by id to set each
 * achievement's starting percentage. The catalog, the provider and the key-to-achievement
 * dictionary are shared by all steps, and a completed achievement removes itself from the
 * dictionary through its completion event. Delete tears everything down, including disposing the
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Drasario.Common.Social;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Platforms;
using UnityEngine.SocialPlatforms;

namespace Drasario.Common.Objectives
{
    public class GameCenterAchievementsObjectivesManagerModule : Game.Objectives.Manager.IObjectivesManagerModule
    {
        private GameCenterAchievementCatalog _catalog;
        /// <summary>
        /// Lets LoadCatalog await a catalog that another caller is already loading; OnCatalogLoaded
        /// completes it.
        /// </summary>
        private TaskCompletionSource<bool> _catalogLoadingCompletionSource;

        private Dictionary<string, GameCenterAchievement> _gameCenterAchievementsPerKey;
        private ISocialPlatformProvider _currentPlatformProvider;
        
        private Action _moduleInitializedEvent;
        public event Action ModuleInitialized
        {
            add
            {
                // Removing first keeps each handler subscribed at most once.
                _moduleInitializedEvent -= value;
                _moduleInitializedEvent += value;
            }
            remove
            {
                _moduleInitializedEvent -= value;
            }
        }
        
        private bool _isInitialized;
        public bool IsInitialized
        {
            get { return _isInitialized; }
        }
        
        /// <summary>
        /// Achievements are unsubscribed, disabled and deleted before the dictionary is cleared.
        /// The provider is disposed last, which for the Apple provider completes any pending loads
        /// with null.
        /// </summary>
        public override void Delete()
        {
            if (_catalog != null)
            {
                _catalog.CatalogLoadedEvent -= OnCatalogLoaded;
                _catalog = null;
            }
            
            _catalogLoadingCompletionSource = null;

            if (_gameCenterAchievementsPerKey != null)
            {
                DisposeAchievements();

                _gameCenterAchievementsPerKey.Clear();
                _gameCenterAchievementsPerKey = null;
            }

            if (_currentPlatformProvider != null)
            {
                _currentPlatformProvider.Dispose();
                _currentPlatformProvider = null;
            }
        }

        public override void Initialize()
        {
            if(DeviceHelper.IsAppleDevice())
            {
                _currentPlatformProvider = new AppleSocialPlatformProvider();
            }
            else
            {
                _currentPlatformProvider = new DefaultSocialPlatformProvider();
            }

            _gameCenterAchievementsPerKey = new Dictionary<string, GameCenterAchievement>();
            
            // This task is not awaited, so IsInitialized becomes true and ModuleInitialized fires
            // as soon as the task first yields, possibly before any achievement has been created.
            CreateGameCenterAchievements();

            _isInitialized = true;
            _moduleInitializedEvent?.Invoke();
        }

        private async Task CreateGameCenterAchievements()
        {
            await LoadCatalog();

            // Player achievements are loaded before descriptions; the descriptions call receives
            // the catalog because the default provider builds its list from it.
            var achievements = await _currentPlatformProvider.LoadAchievements();
            var descriptions = await _currentPlatformProvider.LoadAchievementDescriptions(_catalog);
            
            // The Apple provider returns null when no descriptions come back, so an empty platform
            // list also ends creation here.
            if (descriptions == null)
            {
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Couldn't retrieve AchievementDescriptions from Apple");
                return;
            }

            foreach (var description in descriptions)
            {
                bool alreadyUnlocked = false;
                // For each description, a matching player achievement that is completed yields
                // nothing, and one in progress is created at its percentCompleted. When nothing
                // matches, the achievement is created at 0; for example, a match at 40 percent
                // starts at 40.
                foreach (var achievement in achievements)
                {
                    if (description.id == achievement.id)
                    {
                        alreadyUnlocked = true;
                        if (achievement.completed)
                            break;

                        CreateGameCenterAchievements(description, achievement.percentCompleted);
                        break;
                    }
                }

                if (!alreadyUnlocked)
                {
                    CreateGameCenterAchievements(description, 0);
                }
            }
        }

        /// <summary>
        /// Only descriptions that also exist in the catalog become achievements.
        /// </summary>
        private void CreateGameCenterAchievements(IAchievementDescription description, double progressionPercentage)
        {
            GameCenterAchievementDescription gcDescription;
            if (!_catalog.TryRetrieveDescriptionFromKey(description.id, out gcDescription))
            {
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Couldn't retrieve GCAchievementDescription");
                return;
            }

            var gcAchievement = new GameCenterAchievement(gcDescription, progressionPercentage, _currentPlatformProvider);
            gcAchievement.Initialize();
            gcAchievement.Enable();
            gcAchievement.AchievementCompleted += OnAchievementCompleted;
            // Dictionary.Add throws if the key is already present, so each id may appear only once
            // among the descriptions.
            _gameCenterAchievementsPerKey.Add(gcDescription.id, gcAchievement);
        }

        /// <summary>
        /// Returns null when there is no DatabaseManager or no such catalog. Otherwise it returns
        /// once the catalog is loaded: immediately, after waiting for a load already under way, or
        /// after starting a full load.
        /// </summary>
        private async Task<GameCenterAchievementCatalog> LoadCatalog()
        {
            if (DatabaseManager.Instance == null)
            {
                IDrasarioLogger.LogError<CoreTags.Database>("The database manager cant instance. Won't be able to retrieve the objectives.");
                return null;
            }

            _catalog = DatabaseManager.Instance.GetCatalog<GameCenterAchievementCatalog>();
            if (_catalog == null)
            {
                IDrasarioLogger.LogError<CoreTags.Database>("The database manager doesn't have an objective catalog. Won't be able to retrieve the objectives.");
                return null;
            }

            if (_catalog.IsCatalogLoaded)
            {
                return _catalog;
            }

            if (_catalog.IsLoading)
            {
                _catalogLoadingCompletionSource = new TaskCompletionSource<bool>();
                // The handler stays subscribed until Delete.
                _catalog.CatalogLoadedEvent += OnCatalogLoaded;
                await _catalogLoadingCompletionSource.Task;
            }
            else
            {
                await _catalog.LoadAsync(ICatalog.LoadingType.Full);
            }

            return _catalog;
        }

        private void OnCatalogLoaded(ICatalog catalog)
        {
            // Ignores loads of other catalog types and events that arrive when no wait is pending.
            if (_catalogLoadingCompletionSource != null && catalog is GameCenterAchievementCatalog)
            {
                _catalogLoadingCompletionSource.SetResult(true);
            }
        }

        public void RetrieveProgressions()
        {
            if (_gameCenterAchievementsPerKey == null)
            {
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "There are no achievements, couldn't retrieve progression");
                return;
            }

            // Iterating a copy means removals from the live dictionary, such as those in
            // OnAchievementCompleted, do not disturb this loop.
            var gcAchievements = new Dictionary<string, GameCenterAchievement>(_gameCenterAchievementsPerKey);

            int achievementCount = gcAchievements.Count;
            for (var i = 0; i < achievementCount; i++)
            {
                var element = gcAchievements.ElementAt(i);
                element.Value?.RetriveStartingValues();
            }
        }

        protected override void OnObjectiveCompleted(UniqueId objectiveId)
        {
            //do nothing on local objective complete
        }
        
        private void OnAchievementCompleted(string achievementKey)
        {
            // The indexer throws when the key is absent, so this relies on the achievement still
            // being in the dictionary.
            var completedObjective = _gameCenterAchievementsPerKey[achievementKey];
            completedObjective.AchievementCompleted -= OnAchievementCompleted;
            _gameCenterAchievementsPerKey.Remove(achievementKey);
            completedObjective.Disable();
            completedObjective.Delete();
        }
        
        private void DisposeAchievements()
        {
            foreach (var objective in _gameCenterAchievementsPerKey.Values)
            {
                objective.AchievementCompleted -= OnAchievementCompleted;
                objective.Disable();
                objective.Delete();
            }
        }
    }
}
