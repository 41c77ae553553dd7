/*
 * Unlocks the achievement the first time the displayed-elements save data raises
 * CreditsFullyDisplayed after the agent is created. The subscription is removed on unlock and on
 * Dispose.
 */
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Achievements
{
	/// <summary>
    /// Achievement agent that unlocks the achievement after the credits are displayed.
    /// </summary>
	internal sealed class CreditsWatchedAchievement : IAchievementAgent
	{
		/// <summary>
		/// Kept so the handler can be removed; null after Dispose.
		/// </summary>
		private GCU3DisplayedElementsSaveData _displayedElementsSaveData;

		internal CreditsWatchedAchievement(AchievementParameter achievementParameter)
			: base(achievementParameter)
		{
			GCU3DisplayedElementsSaveModule displayedSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>();
			_displayedElementsSaveData = displayedSaveModule.DisplayedElementsSaveData;
			_displayedElementsSaveData.CreditsFullyDisplayed += OnCreditsFullyDisplayed;
		}

		public override void Dispose()
		{
			UnregisterCreditsDisplayedEvent();
			_displayedElementsSaveData = null;

			base.Dispose();
		}
		
		protected override void OnAchievementUnlocked()
		{
			base.OnAchievementUnlocked();

			UnregisterCreditsDisplayedEvent();
		}

		/// <summary>
		/// The null check makes unregistering after Dispose a no-op.
		/// </summary>
		private void UnregisterCreditsDisplayedEvent()
		{
			if (_displayedElementsSaveData != null)
			{
				_displayedElementsSaveData.CreditsFullyDisplayed -= OnCreditsFullyDisplayed;
			}
		}

		private void OnCreditsFullyDisplayed()
		{
			UnlockAchievement();
		}
	}
}
