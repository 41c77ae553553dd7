using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Racing;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger that is triggered when a race that must be won to progress in story has been won.
	/// </summary>
	public class AllMenuShownAfterWonRaceRuntimeContextTrigger : IGameModeRuntimeContextTrigger
	{
		//--------------------------------PRIVATE OR PROTECTED ATTRIBUTES--------------------------------

		#region Private or Protected Attributes

		private CareerPostRaceHandler _careerPostRaceHandler;
		/// <summary>
		/// Only one of the two post-race handler fields is set by a plug, depending on the handler
		/// type in use.
		/// </summary>
		private OnBoardingPostRaceHandler _onBoardingPostRaceHandler;

		#endregion

		//--------------------------------PUBLIC METHODS--------------------------------

		#region Public Methods

		/// <summary>
		/// Initializes a new instance of <see cref="AllMenuShownAfterWonRaceRuntimeContextTrigger"/>.
		/// </summary>
		/// <param name="contextTrigger">Related <see cref="AllMenuShownAfterWonRaceContextTrigger"/> instance.</param>
		public AllMenuShownAfterWonRaceRuntimeContextTrigger(AllMenuShownAfterWonRaceContextTrigger contextTrigger) : base(contextTrigger)
		{

		}

		#endregion

		//--------------------------------PRIVATE OR PROTECTED METHODS--------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Called when all end menu shown.
		/// </summary>
		private void OnAllEndMenuShown()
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
			// Outside a race mode, or without GCU3 race data, there is no post-race handler to
			// watch.
			if (!(GameModeManager.Instance.CurrentGameMode is IGCU3RaceMode raceMode))
			{
				return;
			}

			if (!(raceMode.RaceModeData is GCU3RaceModeData raceModeData))
			{
				return;
			}

			IPostRaceHandler postRaceHandler = raceModeData.PostRaceHandler;

			// Career races and onboarding races raise the same event from different handler types,
			// so each type is matched on its own. Return leaves the other field unset.
			if (postRaceHandler is CareerPostRaceHandler careerPostRaceHandler)
			{
				_careerPostRaceHandler = careerPostRaceHandler;
				_careerPostRaceHandler.AllEndMenuShown += OnAllEndMenuShown;
				return;
			}

			if (postRaceHandler is OnBoardingPostRaceHandler onBoardingPostRaceHandler)
			{
				_onBoardingPostRaceHandler = onBoardingPostRaceHandler;
				_onBoardingPostRaceHandler.AllEndMenuShown += OnAllEndMenuShown;
			}
		}

		/// <summary>
		/// Unplug specifics events for this game mode.
		/// </summary>
		protected override void UnplugGameModeEvents()
		{
			// Both fields are checked, since which one was set depends on the handler type found
			// at plug time.
			if (_careerPostRaceHandler != null)
			{
				_careerPostRaceHandler.AllEndMenuShown -= OnAllEndMenuShown;
				_careerPostRaceHandler = null;
			}

			if (_onBoardingPostRaceHandler != null)
			{
				_onBoardingPostRaceHandler.AllEndMenuShown -= OnAllEndMenuShown;
				_onBoardingPostRaceHandler = null;
			}
		}

		#endregion
	}
}
