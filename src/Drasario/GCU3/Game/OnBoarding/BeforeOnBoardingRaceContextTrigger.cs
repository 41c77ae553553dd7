using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.Game.OnBoarding;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// <see cref="IContextTrigger"/> implementation that is triggered before starting the onboarding race.
	/// </summary>
	[MenuPath("TitleScreen/[TitleScreen] Before Race start")]
	public sealed class BeforeOnBoardingRaceContextTrigger : IGameModeContextTrigger
	{
		//--------------------------------PUBLIC ATTRIBUTES---------------------------------

		#region Public Attributes

		/// <inheritdoc cref="IContextTrigger.IsInstantaneousOnly"/>
		public override bool IsInstantaneousOnly => true;

		#endregion

		//--------------------------------PUBLIC METHODS---------------------------------

		#region Public Methods
		/// <inheritdoc cref="IContextTrigger.ConstructRuntime"/>
		public override IRuntimeContextTrigger ConstructRuntime()
		{
			return new BeforeOnBoardingRaceRuntimeContextTrigger(this);
		}

		/// <inheritdoc cref="IContextTrigger.EvaluateTriggerCondition"/>
		public override bool EvaluateTriggerCondition()
		{
			// The game mode check runs first; the story lookup then requires the configured event
			// to be the current one.
			return base.EvaluateTriggerCondition() && IsCorrectEvent();
		}

		/// <summary>
		/// Check if a <see cref="IGameMode"/> is an applicable context for this trigger.
		/// </summary>
		/// <param name="gameMode"><see cref="IGameMode"/> instance that must be evaluated for correct game mode.</param>
		/// <returns>Return true if context is a valid game mode context, false otherwise.</returns>
		public override bool IsCorrectGameModeContext(IGameMode gameMode)
		{
			// No game mode context applicable
			if (gameMode == null)
			{
				return false;
			}

			// Both the title screen and race modes qualify, since the onboarding race can start
			// from either.
			return GameModeManager.Instance.CurrentGameMode as TitleScreenGameMode != null ||
				GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode != null;
		}

		#endregion

		//--------------------------------PRIVATE OR PROTECTED METHODS--------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// If <see cref="_eventUid"/> is the current event ?
		/// </summary>
		/// <returns>Return true if <see cref="_eventUid"/> is the current event of its book, false otherwise.</returns>
		private bool IsCorrectEvent()
		{
			// An event that resolves to no book, including the invalid default, never matches.
			GCU3StoryProgressionHelper.GetEventAndParentsDescription(_eventUid, out var book, out _, out _);
			if(book == null)
			{
				return false;
			}

			// Only the single current event of that book is compared, so the trigger stops
			// matching once story progress moves past the event.
			GCU3StoryProgressionHelper.GetCurrentEvents(book.UniqueId, out EventDescription currentEvent, out _);
			if(currentEvent == null)
			{
				return false;
			}

			return currentEvent.UniqueId == _eventUid;
		}

		#endregion

		//--------------------------------PRIVATE OR PROTECTED ATTRIBUTES---------------------------------

		#region Private or Protected Attributes

		[DtdSerializeField, UniqueIdLinker(typeof(EventDescription))]
		private UniqueId _eventUid = UniqueId.Invalid;

		#endregion
	}
}
