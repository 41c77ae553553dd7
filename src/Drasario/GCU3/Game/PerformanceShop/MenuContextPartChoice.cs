/*
 * Menu context for choosing a part at a building. Each lifecycle and cancel override calls the
 * base implementation, so it behaves like MenuContextBuildingSpecializedSelection.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class MenuContextPartChoice : MenuContextBuildingSpecializedSelection
	{
		public MenuContextPartChoice(BaseUIHandler handler, IBuilding building, MenuContext ownerContext = null)
			: base(handler, building, ownerContext)
		{
		}

		public override void Destroy()
		{
			if (_building as PartWorkshop != null)
			{
			}
			// The base Destroy clears the building reference, so any use of _building here has to
			// come before this call.
			base.Destroy();
		}

		protected override void _OnCancel(BaseEventData eventData)
		{
			if (_building as PartWorkshop != null)
			{
			}
			base._OnCancel(eventData);
		}

		public override void OnContextPushed()
		{
			if (_building as PartWorkshop != null)
			{
			}
			base.OnContextPushed();
		}

		public override void OnRemove()
		{
			base.OnRemove();
		}

		public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
		{
			base.OnMenuHasFocus(focusInfos);
		}

		public override void OnMenuLostFocus(MenuContextFocusInfos focusInfos = null)
		{
			base.OnMenuLostFocus(focusInfos);
		}

		protected void SetupHelpBar()
		{
		}
	}
}
