/*
 * Unlocks the achievement when a configured chapter is completed, through two paths. The save
 * data's ChapterChanged event covers a completion that happens while the agent exists. Each start
 * of a performance shop game mode asks the story helper whether the chapter is already completed,
 * which covers a completion saved earlier. Each path sets its own pending flag just before calling
 * UnlockAchievement, so OnAchievementUnlocked can unregister only the event that led to the unlock
 * and then reset the flag.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Achievements
{
	internal sealed class CompleteChapterAchievement : IAchievementAgent
	{
		#region Fields

		private CompleteChapterAchievementParameters _completeChapterAchievementParameters = null;
		private GCU3StoryProgressionSaveModule _storyProgressionSaveModule = null;
		/// <summary>
		/// Set by the chapter event path just before unlocking, so the unlock callback knows to
		/// drop the ChapterChanged subscription.
		/// </summary>
		private bool _isChapterChangedUnlockPending = false;
		/// <summary>
		/// Set by the game mode start path just before unlocking, so the unlock callback knows to
		/// drop the GameModeStarted subscription.
		/// </summary>
		private bool _isGameModeStartedUnlockPending = false;

		#endregion Fields

		internal CompleteChapterAchievement(CompleteChapterAchievementParameters completeChapterAchievementParameters)
			: base(completeChapterAchievementParameters)
		{
			_completeChapterAchievementParameters = completeChapterAchievementParameters;
			_storyProgressionSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>();

			RegisterChapterChangedEvent();
			// If no GameModeManager exists at this point, only the chapter event path remains
			// active.
			RegisterGameModeStartedEvent();

			IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, $"{this} created.");
		}

		public override void Dispose()
		{
			UnregisterChapterChangedEvent();
			UnregisterGameModeStartedEvent();

			_completeChapterAchievementParameters = null;
			_storyProgressionSaveModule = null;

			base.Dispose();
		}

		protected override void OnAchievementUnlocked()
		{
			base.OnAchievementUnlocked();

			if (_isChapterChangedUnlockPending)
			{
				_isChapterChangedUnlockPending = false;
				UnregisterChapterChangedEvent();
			}

			if (_isGameModeStartedUnlockPending)
			{
				_isGameModeStartedUnlockPending = false;
				UnregisterGameModeStartedEvent();
			}
		}

		private void RegisterChapterChangedEvent()
		{
			_storyProgressionSaveModule.StoryProgressionSaveData.ChapterChanged += OnChapterChanged;
			IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, $"{this} register to save module event.");
		}

		private void RegisterGameModeStartedEvent()
		{
			// A missing manager is logged as an error and skipped instead of throwing, so
			// construction still completes.
			if (GameModeManager.Instance == null)
			{
				IDrasarioLogger.LogError<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, "There is no GameModeManager!");
				return;
			}

			GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
			IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, $"{this} register to game mode started event.");
		}

		private void UnregisterChapterChangedEvent()
		{
			// The null check makes a call after Dispose clears the module harmless.
			if (_storyProgressionSaveModule != null)
			{
				_storyProgressionSaveModule.StoryProgressionSaveData.ChapterChanged -= OnChapterChanged;
				IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, $"{this} unregister from save module event.");
			}
		}

		private void UnregisterGameModeStartedEvent()
		{
			// HasInstance avoids reaching for Instance when the manager is already gone, for
			// example during teardown.
			if (GameModeManager.HasInstance)
			{
				GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
				IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, $"{this} unregister from game mode started event.");
			}
		}

		private void OnChapterChanged(UniqueId completedChapterUid)
		{
			UniqueId definedCompletedChapterId = _completeChapterAchievementParameters.ChapterId;

			// Only an exact id match unlocks; any other completed chapter is only logged.
			if (completedChapterUid == definedCompletedChapterId)
			{
				_isChapterChangedUnlockPending = true;
				UnlockAchievement();
				IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, $"{this} completed.");
			}
			else
			{
				IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, $"Chapter completed but not the one targeted by this agent ({completedChapterUid} while this agent targets {definedCompletedChapterId})");
			}
		}

		private void OnGameModeStarted(IGameMode gameMode)
		{
			// Only a performance shop mode triggers the completion check, and all other modes
			// return at once.
			if (gameMode is PerformanceShopGameMode == false)
			{
				return;
			}

			UniqueId chapterId = _completeChapterAchievementParameters.ChapterId;
			bool isChapterCompleted = false;

			// When the helper cannot determine the completion state, nothing happens and the agent
			// waits for the next start or chapter event.
			if (GCU3StoryProgressionHelper.TryIsChapterCompleted(chapterId, out isChapterCompleted))
			{
				if(isChapterCompleted)
				{
					_isGameModeStartedUnlockPending = true;
					UnlockAchievement();
					IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CompleteChapterAchievementTag>(GetType().Name, $"{this} was completed.");
				}
			}
		}

		public override string ToString()
		{
			// The null-conditional keeps ToString usable in logs after Dispose has cleared the
			// parameters.
			string chapterIdString = $"{_completeChapterAchievementParameters?.ChapterId}";

			return $"Achievement agent for chapter {chapterIdString}";
		}
	}
}
