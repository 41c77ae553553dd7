using Drasario.Core.Game;
using Drasario.GCU3.RaceMode;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// <see cref="IGameModeRuntimeContextTrigger"/> counterpart for <see cref="RaceBeforeCountdownContextTrigger"/>.
	/// </summary>
	public class RaceBeforeCountdownRuntimeContextTrigger : IGameModeRuntimeContextTrigger
	{
		//--------------------------------PRIVATE OR PROTECTED ATTRIBUTES--------------------------------

		#region Private or Protected Attributes

		GCU3RaceCountdownState _countdownState;

		#endregion
	
		//--------------------------------PUBLIC METHODS--------------------------------

		#region Public Methods
		
		/// <summary>
		/// Instances a new <see cref="RaceBeforeCountdownRuntimeContextTrigger"/>
		/// </summary>
		/// <param name="contextTrigger">The parent <see cref="RaceBeforeCountdownContextTrigger"/>.</param>
		public RaceBeforeCountdownRuntimeContextTrigger(RaceBeforeCountdownContextTrigger contextTrigger) : base(contextTrigger)
		{
			
		}
		#endregion
		
		//--------------------------------PRIVATE OR PROTECTED METHODS--------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Event handler for <see cref="GCU3RaceCountdownState.StartRequested"/>
		/// </summary>
		private void OnCountdownStateStartRequested()
		{
			// The condition is evaluated when the countdown state requests its start, so the
			// tutorial step can run before the countdown begins.
			if (ContextTrigger.EvaluateTriggerCondition())
			{
				CallTriggerEvent();
			}
		}

		/// <inheritdoc cref="IGameModeRuntimeContextTrigger.PlugGameModeEvents"/>
		protected override void PlugGameModeEvents()
		{
			// Missing manager or a non-race mode leaves the trigger unplugged and silent.
			if (GameModeManager.Instance == null)
			{
				return;
			}

			IGCU3RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode;
			if (raceMode == null)
			{
				return;
			}

			// When the state machine has no countdown state, _countdownState stays null and
			// unplugging does nothing.
			if (raceMode.FiniteStateMachine.TryGetFirstState(out _countdownState))
			{
				_countdownState.StartRequested += OnCountdownStateStartRequested;
			}
		}

		/// <inheritdoc cref="IGameModeRuntimeContextTrigger.UnplugGameModeEvents"/>
		protected override void UnplugGameModeEvents()
		{
			// Clearing the state reference lets a later plug on the next race subscribe to the new
			// state machine.
			if (_countdownState != null)
			{
				_countdownState.StartRequested -= OnCountdownStateStartRequested;
				_countdownState = null;
			}
		}

		#endregion
	}
}
