/*
 * Menu context for a selected building. It plays a sound when created and keeps the building's
 * GameObject as the current UI selection while the gameplay sequence is in contextual selection
 * mode. It pops itself whenever the building is no longer in contextual mode, checked both on push
 * and on regaining focus. Cancel ends the building's selection before the base cancel runs.
 */
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class MenuContextBuildingSelection : MenuContext
	{
		private IBuilding _building;

		public IBuilding Building => _building;

		public MenuContextBuildingSelection(IMenu handler, IBuilding building, MenuContext ownerContext = null)
			: base((BaseUIHandler)handler, ownerContext)
		{
			UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingBack);
			_building = building;
		}

		public override void Destroy()
		{
			// Runs before _building is cleared, because TearDownCallbacks acts only while a
			// building is set.
			TearDownCallbacks();
			base.Destroy();
			_building = null;
		}

		public override void OnContextPushed()
		{
			base.OnContextPushed();
			SetUpUISelectables();
			// Can pop this context right after it is pushed if the building has already left
			// contextual mode.
			CheckSelectionMode();
		}

		public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
		{
			base.OnMenuHasFocus(focusInfos);
			SetUpUISelectables();
			CheckSelectionMode();
		}

		public override void OnMenuLostFocus(MenuContextFocusInfos focusInfos = null)
		{
			base.OnMenuLostFocus(focusInfos);
			TearDownCallbacks();
		}

		public override void OnRemove()
		{
			base.OnRemove();
			TearDownCallbacks();
		}

		protected override void _OnCancel(BaseEventData eventData)
		{
			UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BuildingActionCancelTry);
			// Ends the building's selection before the base cancel handling runs.
			_building.EndSelection();
			base._OnCancel(eventData);
		}

		protected override void _OnAlternativeMenu3(BaseEventData eventData)
		{
			base.OnCancel(eventData);
			base._OnAlternativeMenu3(eventData);
		}

		protected void SetUpUISelectables()
		{
			if (_building != null && ((Component)_building).GetComponent<BuildingUI>() != null)
			{
			}
			// Focus depends on the current sequence's selection mode, not on the building's own
			// CurrentSelectionMode checked in CheckSelectionMode.
			BuildingSelectedSequence sequence = PerformanceShopGameMode.Current.GetSequence<BuildingSelectedSequence>();
			if (sequence != null 
				&& sequence.SelectionData != null 
				&& sequence.SelectionData.SelectionMode == IBuilding.IBuildingSelectionMode.Contextual 
				&& _handler != null)
			{
				// The building must be a Component for this cast to work; its GameObject becomes
				// the EventSystem's selection.
				_handler.SetCurrentSelectable(EventSystem.current, ((Component)_building).gameObject);
			}
		}

		protected void OnAddEngineersButtonClicked()
		{
			BuildingUI component = ((_building != null) ? ((Component)_building).GetComponent<BuildingUI>() : null);
		}

		protected void CheckSelectionMode()
		{
			if (_building.CurrentSelectionMode != IBuilding.IBuildingSelectionMode.Contextual)
			{
				Pop();
			}
		}

		protected void OnContextualClicked(BuildingContextualAction action)
		{
			if (action == BuildingContextualAction.AddEmployee)
			{
				OnAddEngineersButtonClicked();
			}
		}

		protected void TearDownCallbacks()
		{
			if (_building != null)
			{
				_ = ((Component)_building).GetComponent<BuildingUI>() != null;
			}
		}

		protected void SetupHelpBar()
		{
		}
	}
}
