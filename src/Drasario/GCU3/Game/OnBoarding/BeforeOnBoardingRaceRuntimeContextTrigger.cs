using Drasario.Core;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// <see cref="IRuntimeContextTrigger"/> implementation that is triggered before starting the onboarding race.
	/// </summary>
	public class BeforeOnBoardingRaceRuntimeContextTrigger : IGameModeRuntimeContextTrigger
	{
		//--------------------------------PRIVATE OR PROTECTED ATTRIBUTES--------------------------------

		#region Private or Protected Attributes

		private GCU3OnBoardingManager _onBoardingManager;

		#endregion

		//--------------------------------PUBLIC METHODS--------------------------------

		#region Public Methods

		/// <summary>
		/// Instances a new <see cref="BeforeOnBoardingRaceRuntimeContextTrigger"/>
		/// </summary>
		/// <param name="contextTrigger">The parent <see cref="BeforeOnBoardingRaceContextTrigger"/>.</param>
		public BeforeOnBoardingRaceRuntimeContextTrigger(BeforeOnBoardingRaceContextTrigger contextTrigger) : base(contextTrigger)
		{
		}

		#endregion

		//--------------------------------PRIVATE OR PROTECTED METHODS--------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Event handler for <see cref="GCU3OnBoardingManager.BeforeOnBoardingRaceStart"/>
		/// </summary>
		private void OnRaceStarted()
		{
			if (ContextTrigger.EvaluateTriggerCondition())
			{
				CallTriggerEvent();
			}
		}

		/// <inheritdoc cref="IGameModeRuntimeContextTrigger.PlugGameModeEvents()"/>
		protected override void PlugGameModeEvents()
		{
			// The manager is optional. When it is absent or is not GCU3OnBoardingManager, nothing
			// is subscribed and the trigger cannot fire.
			_onBoardingManager = BaseSceneSingleton<IOnBoardingManager, SingletonNotAutoCreatable>.TryGetInstance as GCU3OnBoardingManager;
			if(_onBoardingManager != null)
			{
				_onBoardingManager.BeforeOnBoardingRaceStart += OnRaceStarted;
			}
		}

		/// <inheritdoc cref="IGameModeRuntimeContextTrigger.UnplugGameModeEvents"/>
		protected override void UnplugGameModeEvents()
		{
			// The reference is cleared after unsubscribing, so repeated unplugs are harmless.
			if(_onBoardingManager != null)
			{
				_onBoardingManager.BeforeOnBoardingRaceStart -= OnRaceStarted;
				_onBoardingManager = null;
			}
		}

		#endregion

	}
}
