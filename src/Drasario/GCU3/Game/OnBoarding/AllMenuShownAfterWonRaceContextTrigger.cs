using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger that is triggered when a race that must be won to progress in story has been won.
	/// </summary>
	[MenuPath("Race/[Race] All end menu shown (Race won)")]
	public class AllMenuShownAfterWonRaceContextTrigger : IGameModeContextTrigger
	{
		//--------------------------------PUBLIC ATTRIBUTES---------------------------------

		#region Public Attributes

		public override bool IsInstantaneousOnly => true;

		#endregion

		//--------------------------------PUBLIC METHODS---------------------------------

		#region Public Methods

		/// <summary>
		/// Construct the equivalent runtime instance of this <see cref="AllMenuShownAfterWonRaceContextTrigger"/>.
		/// </summary>
		/// <returns>Return constructed <see cref="IRuntimeContextTrigger"/> instance.</returns>
		public override IRuntimeContextTrigger ConstructRuntime()
		{
			return new AllMenuShownAfterWonRaceRuntimeContextTrigger(this);
		}

		/// <summary>
		/// Evaluate the trigger condition.
		/// </summary>
		/// <returns>Return true if trigger condition has been met, false otherwise.</returns>
		public override bool EvaluateTriggerCondition()
		{
			// The story event must match the current game mode before its completion state is
			// read.
			if (!base.EvaluateTriggerCondition())
			{
				return false;
			}

			// Check if event has already been won
			if (GCU3StoryProgressionHelper.TryIsEventCompleted(in _eventUid, out bool isEventCompleted))
			{
				// The trigger fires only when the configured story event is recorded as completed,
				// that is, when the race was won.
				return isEventCompleted;
			}

			// When completion cannot be determined, the trigger still fires.
			return true;
		}

		/// <summary>
		/// Check if a <see cref="IGameMode"/> is an applicable context for this trigger.
		/// </summary>
		/// <param name="gameMode"><see cref="IGameMode"/> instance that must be evaluated for correct game mode.</param>
		/// <returns>Return true if context is a valid game mode context, false otherwise.</returns>
		public override bool IsCorrectGameModeContext(IGameMode gameMode)
		{
			// The story event, not the mode type, decides which race this trigger belongs to.
			return GCU3StoryOnBoardingHelper.IsCorrectStoryEventForGameMode(in gameMode, in _eventUid);
		}

		#endregion

		//----------------------------------------------PRIVATE OR PROTECTED ATTRIBUTES----------------------------------------------

		#region Private or Protected Attributes

		[DtdSerializeField, UniqueIdLinker(typeof(EventDescription))]
		private UniqueId _eventUid = UniqueId.Invalid;

		#endregion		
	}
}
