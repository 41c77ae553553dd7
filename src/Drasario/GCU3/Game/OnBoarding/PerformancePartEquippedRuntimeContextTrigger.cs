using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.Game.OnBoarding;
using UnityEngine;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger activated when a part is effectively equipped.
	/// </summary>
	public class PerformancePartEquippedRuntimeContextTrigger : IGenericRuntimeContextTrigger<PerformancePartEquippedContextTrigger>
	{
		//----------------------------------------------PRIVATE OR PROTECTED ATTRIBUTES----------------------------------------------

		#region Private or Protected Attributes

		private PerformanceShopWorkshopMenu _performanceShopWorkshopMenu = null;

		#endregion

		//-------------------------------------------------PUBLIC METHODS--------------------------------------------------

		#region Public Methods

		/// <summary>
		/// Initializes a new instance of <see cref="PerformancePartEquippedRuntimeContextTrigger"/>.
		/// </summary>
		/// <param name="contextTrigger"><see cref="PerformancePartEquippedContextTrigger"/> that this instance will be built upon.</param>
		public PerformancePartEquippedRuntimeContextTrigger(PerformancePartEquippedContextTrigger contextTrigger) : base(contextTrigger)
		{

		}

		#endregion

		//-------------------------------------------------PRIVATE OR PROTECTED METHODS--------------------------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Action performed when menu context changed.
		/// </summary>
		/// <param name="context">Current menu context.</param>
		private void OnMenuContextChanged(MenuContext context)
		{
			// The handler is subscribed only when the workshop context is both the newly changed
			// context and the last one. Any other change drops the subscription, so equip events
			// from a workshop that is no longer on top are ignored.
			if(ContextTrigger.IsLastContextCorrect() &&	context is PerformanceShopWorkshopMenuContext)
			{
				PerformanceShopWorkshopMenuContext workshopMenuContext = (PerformanceShopWorkshopMenuContext)context;
				// The handler is cast to PerformanceShopWorkshopMenu without a check, so the
				// workshop context's handler must be that menu type.
				_performanceShopWorkshopMenu = (PerformanceShopWorkshopMenu)workshopMenuContext.Handler;
				_performanceShopWorkshopMenu.VehiclePartEquipped += OnVehiclePartEquipped;
			}
			else
			{
				// Leaving the workshop releases the menu reference, so a closed menu is not kept
				// alive and does not call back.
				UnplugEquipPartEvent();
			}
		}

		/// <summary>
		/// Action performed when a vehicle part is equipped.
		/// </summary>
		private void OnVehiclePartEquipped()
		{
			// The condition is evaluated again on each equip, so equipping a part of the wrong
			// type or level does not fire the trigger.
			if(ContextTrigger.EvaluateTriggerCondition())
			{
				CallTriggerEvent();
			}
		}

		/// <summary>
		/// Plug to all events needed for tutorial.
		/// </summary>
		protected override void PlugEvents()
		{
			if (BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance != null)
			{
				BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.ContextChange += OnMenuContextChanged;
			}
		}

		/// <summary>
		/// Unplug events.
		/// </summary>
		protected override void UnplugEvents()
		{
			if(BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.HasInstance)
			{
				BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.ContextChange -= OnMenuContextChanged;
			}

			// The equip subscription is released here too, because it was made through a context
			// change and would otherwise outlive the trigger.
			UnplugEquipPartEvent();
		}

		/// <summary>
		/// Unplug the event for equip part.
		/// </summary>
		private void UnplugEquipPartEvent()
		{
			if(_performanceShopWorkshopMenu != null)
			{
				_performanceShopWorkshopMenu.VehiclePartEquipped -= OnVehiclePartEquipped;
				_performanceShopWorkshopMenu = null;
			}
		}

		#endregion
	}
}
