using Drasario.GCU3.UI.PerformanceShop;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Runtime implementation of the <see cref="WorkshopMenuContextTrigger"/> context trigger.
	/// </summary>
	public class WorkshopMenuRuntimeContextTrigger : IMenuContextRuntimeContextTrigger<PerformanceShopWorkshopMenuContext>
	{
		//--------------------------------------------------PUBLIC METHODS--------------------------------------------------

		#region Public Methods

		/// <summary>
		/// Initializes a new instance of <see cref="WorkshopMenuRuntimeContextTrigger"/>.
		/// </summary>
		/// <param name="contextTrigger"><see cref="WorkshopMenuContextTrigger"/> that this instance will be built upon.</param>
		public WorkshopMenuRuntimeContextTrigger(WorkshopMenuContextTrigger contextTrigger) : base(contextTrigger)
		{

		}

		#endregion
	}
}
