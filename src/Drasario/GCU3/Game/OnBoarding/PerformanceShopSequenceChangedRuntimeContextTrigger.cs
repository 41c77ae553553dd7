using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Game.OnBoarding;
using UnityEngine;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger based on the <see cref="PerformanceShopGameMode"/>.
	/// </summary>
	public class PerformanceShopSequenceChangedRuntimeContextTrigger : IGameModeRuntimeContextTrigger
	{
		//----------------------------------------------PRIVATE OR PROTECTED ATTRIBUTES----------------------------------------------

		#region Private or Protected Attributes

		private PerformanceShopGameMode _performanceShopGameMode = null;

		#endregion

		//----------------------------------------------PUBLIC METHODS----------------------------------------------

		#region Public Methods

		/// <summary>
		/// Initializes a new instance of <see cref="PerformanceShopSequenceChangedRuntimeContextTrigger"/>.
		/// </summary>
		/// <param name="contextTrigger">Related <see cref="PerformanceShopSequenceChangedContextTrigger"/> instance.</param>
		public PerformanceShopSequenceChangedRuntimeContextTrigger(PerformanceShopSequenceChangedContextTrigger contextTrigger) : base(contextTrigger)
		{

		}

		#endregion

		//--------------------------------------------PRIVATE OR PROTECTED METHODS------------------------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Action performed when sequence changed.
		/// </summary>
		/// <param name="sequence"><see cref="ISequence"/> involved in event.</param>
		/// <param name="eventType"><see cref="Sequencer.SequenceEventType"/>.</param>
		private void OnSequenceChanged(ISequence sequence, Sequencer.SequenceEventType eventType)
		{
			// Only sequence starts are considered. Other sequence event types are ignored even
			// when the matching sequence is current.
			if (eventType == Sequencer.SequenceEventType.Started && ContextTrigger.EvaluateTriggerCondition())
			{
				CallTriggerEvent();
			}
		}

		/// <summary>
		/// Plug on game mode specific events.
		/// </summary>
		protected override void PlugGameModeEvents()
		{
			//Unplug prior to plug to ensure event are plugged once
			UnplugGameModeEvents();

			// Without a game mode manager there is no shop mode to listen to.
			if (GameModeManager.Instance == null)
			{
				return;
			}

			// The subscription is made only while the current mode is the performance shop; in
			// other modes no sequence events are observed.
			if (ContextTrigger.IsCorrectGameModeContext(GameModeManager.Instance.CurrentGameMode))
			{
				_performanceShopGameMode = (PerformanceShopGameMode)GameModeManager.Instance.CurrentGameMode;
				_performanceShopGameMode.SequenceChanged += OnSequenceChanged;
			}
		}

		/// <summary>
		/// Unplug on game mode specific events.
		/// </summary>
		protected override void UnplugGameModeEvents()
		{
			// The mode reference is cleared after unsubscribing, so a second unplug does nothing
			// and the old mode is not kept alive.
			if (_performanceShopGameMode != null)
			{
				_performanceShopGameMode.SequenceChanged -= OnSequenceChanged;
				_performanceShopGameMode = null;
			}
		}

		#endregion
	}
}
