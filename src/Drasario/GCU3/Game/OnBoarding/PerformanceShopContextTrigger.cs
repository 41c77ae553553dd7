using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using Drasario.Serialization;
using Drasario.Core.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger based on the <see cref="PerformanceShopGameMode"/>.
	/// </summary>
	[MenuPath("Performance Shop/Performance Shop")]
	public class PerformanceShopContextTrigger : IGameModeContextTrigger
	{
		//-------------------------------------------------PUBLIC METHODS--------------------------------------------------

		#region Public Methods

		/// <summary>
		/// Construct the equivalent runtime instance of this <see cref="PerformanceShopContextTrigger"/>.
		/// </summary>
		/// <returns>Return constructed <see cref="IRuntimeContextTrigger"/> instance.</returns>
		public override IRuntimeContextTrigger ConstructRuntime()
		{
			return new PerformanceShopRuntimeContextTrigger(this);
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
				// A null game mode means there is no context to match, so the trigger never
				// applies.
				return false;
			}

			// Get current game mode
			PerformanceShopGameMode performanceShopGameMode = GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode;
			// The check uses the manager's current mode rather than the argument, and requires it
			// to be fully loaded, so a performance shop that is still loading does not count.
			return performanceShopGameMode != null && 
				performanceShopGameMode.CurrentState == IGameMode.State.Active;
		}

		#endregion
	}
}
