using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Runtime implementation of the <see cref="PerformanceShopContextTrigger"/> context trigger.
	/// </summary>
	public class PerformanceShopRuntimeContextTrigger : IGameModeRuntimeContextTrigger
	{
		//----------------------------------------------PUBLIC METHODS----------------------------------------------

		#region Public Methods

		/// <summary>
		/// Initializes a new instance of <see cref="PerformanceShopRuntimeContextTrigger"/>.
		/// </summary>
		/// <param name="contextTrigger">Related <see cref="PerformanceShopContextTrigger"/> instance.</param>
		public PerformanceShopRuntimeContextTrigger(PerformanceShopContextTrigger contextTrigger) : base(contextTrigger)
		{

		}

		#endregion
	}
}
