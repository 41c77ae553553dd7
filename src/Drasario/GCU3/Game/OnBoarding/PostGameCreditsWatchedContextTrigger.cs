using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger that is triggered when post game credits have been watched.
	/// </summary>
	[MenuPath("Race/[Race] Post Game Credits Watched")]
	public class PostGameCreditsWatchedContextTrigger : IGameModeContextTrigger
	{
		//--------------------------------PUBLIC ATTRIBUTES---------------------------------

		#region Public Attributes

		public override bool IsInstantaneousOnly => true;

		#endregion

		//--------------------------------PUBLIC METHODS---------------------------------

		#region Public Methods

		/// <summary>
		/// Construct the equivalent runtime instance of this <see cref="PostGameCreditsWatchedContextTrigger"/>.
		/// </summary>
		/// <returns>Return constructed <see cref="IRuntimeContextTrigger"/> instance.</returns>
		public override IRuntimeContextTrigger ConstructRuntime()
		{
			return new PostGameCreditsWatchedRuntimeContextTrigger(this);
		}

		/// <summary>
		/// Evaluate the trigger condition.
		/// </summary>
		/// <returns>Return true if trigger condition has been met, false otherwise.</returns>
		public override bool EvaluateTriggerCondition()
		{
			// The override adds no condition to the base evaluation.
			return base.EvaluateTriggerCondition();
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
				// The check reads the manager's current mode, not the argument; any GCU3 race mode
				// qualifies, with no story event filter.
				return false;
			}

			return GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode != null;
		}

		#endregion
	}
}
