using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Racing;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger that is triggered when post game credits have been watched.
	/// </summary>
	public class PostGameCreditsWatchedRuntimeContextTrigger : IGameModeRuntimeContextTrigger
	{
		//--------------------------------PRIVATE OR PROTECTED ATTRIBUTES--------------------------------

		#region Private or Protected Attributes

		private CareerPostRaceHandler _careerPostRaceHandler;

		#endregion

		//--------------------------------PUBLIC METHODS--------------------------------

		#region Public Methods

		/// <summary>
		/// Initializes a new instance of <see cref="PostGameCreditsWatchedRuntimeContextTrigger"/>.
		/// </summary>
		/// <param name="contextTrigger">Related <see cref="PostGameCreditsWatchedContextTrigger"/> instance.</param>
		public PostGameCreditsWatchedRuntimeContextTrigger(PostGameCreditsWatchedContextTrigger contextTrigger) : base(contextTrigger)
		{

		}

		#endregion

		//--------------------------------PRIVATE OR PROTECTED METHODS--------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Called when post game credits have been watched.
		/// </summary>
		private void OnPostGameCreditsWatched()
		{
			if (ContextTrigger.EvaluateTriggerCondition())
			{
				CallTriggerEvent();
			}
		}

		/// <summary>
		/// Plug specifics events for this game mode.
		/// </summary>
		protected override void PlugGameModeEvents()
		{
			if (!(GameModeManager.Instance.CurrentGameMode is IGCU3RaceMode raceMode))
			{
				return;
			}

			if (!(raceMode.RaceModeData is GCU3RaceModeData raceModeData))
			{
				return;
			}

			// Only career races raise the credits event. Onboarding post-race handlers are
			// ignored, so the trigger never fires in those races.
			if (!(raceModeData.PostRaceHandler is CareerPostRaceHandler careerPostRaceHandler))
			{
				return;
			}

			_careerPostRaceHandler = careerPostRaceHandler;
			// The handler reference is kept so the same instance can be unsubscribed later.
			_careerPostRaceHandler.PostGameCreditsWatchedEvent += OnPostGameCreditsWatched;
		}

		/// <summary>
		/// Unplug specifics events for this game mode.
		/// </summary>
		protected override void UnplugGameModeEvents()
		{
			if (_careerPostRaceHandler != null)
			{
				_careerPostRaceHandler.PostGameCreditsWatchedEvent -= OnPostGameCreditsWatched;
				_careerPostRaceHandler = null;
			}
		}

		#endregion
	}
}
