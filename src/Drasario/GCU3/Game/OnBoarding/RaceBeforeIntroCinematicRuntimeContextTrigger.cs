using Drasario.Core.Game;
using Drasario.GCU3.RaceMode;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// <see cref="IGameModeRuntimeContextTrigger"/> counterpart for <see cref="RaceBeforeIntroCinematicContextTrigger"/>.
	/// </summary>
	public class RaceBeforeIntroCinematicRuntimeContextTrigger : IGameModeRuntimeContextTrigger
	{
		//--------------------------------PRIVATE OR PROTECTED ATTRIBUTES--------------------------------

		#region Private or Protected Attributes

		GCU3RaceCinematicIntroState _introState;

		#endregion
	
		//--------------------------------PUBLIC METHODS--------------------------------

		#region Public Methods

		/// <summary>
		/// Instances a new <see cref="RaceBeforeIntroCinematicRuntimeContextTrigger"/>
		/// </summary>
		/// <param name="contextTrigger">The parent <see cref="RaceBeforeIntroCinematicContextTrigger"/>.</param>
		public RaceBeforeIntroCinematicRuntimeContextTrigger(RaceBeforeIntroCinematicContextTrigger contextTrigger) : base(contextTrigger)
		{
			
		}
		#endregion
		
		//--------------------------------PRIVATE OR PROTECTED METHODS--------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Event handler for <see cref="GCU3RaceCinematicIntroState.StartRequested"/>
		/// </summary>
		private void OnIntroStateStartRequested()
		{
			// The condition is evaluated when the intro state requests its start, before the
			// cinematic plays.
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

			// When no intro cinematic state exists, nothing is subscribed and _introState stays
			// null.
			if (raceMode.FiniteStateMachine.TryGetFirstState(out _introState))
			{
				_introState.StartRequested += OnIntroStateStartRequested;
			}
		}

		/// <inheritdoc cref="IGameModeRuntimeContextTrigger.UnplugGameModeEvents"/>
		protected override void UnplugGameModeEvents()
		{
			// Clearing the reference lets a later race plug to its own intro state.
			if (_introState != null)
			{
				_introState.StartRequested -= OnIntroStateStartRequested;
				_introState = null;
			}
		}

		#endregion
	}
}
