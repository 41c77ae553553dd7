/*
 * Shows the help bar and forwards player actions while a building is being placed in the
 * performance shop. Each action method passes a PlacementAction to the BuildingPlacementSequence
 * given to Initialize. Initialize must run before the other members, because they all dereference
 * that sequence. The help bar entries follow the sequence's construct and disassemble state, and
 * RefreshUI asks the bar to rebuild them. Storing a building also saves three save modules at the
 * same time.
 */
namespace Drasario.GCU3.Game.PerformanceShop
{
	using Drasario.Core.UI;
	using System.Collections.Generic;

	using UnityEngine;

	using Drasario.Core;
	using Drasario.Core.Audio;
	using Drasario.Core.Audio.FMOD;
	using Drasario.Core.Game;
	using Drasario.Game.Save;
	using Drasario.GCU3.Save;
	using Drasario.GCU3.Game.Save;
	using Drasario.GCU3.UI;

	using System.Threading.Tasks;

	public class BuildingPlacementMenu : IRefreshableEdgeBarsMenu <BuildingPlacementMenuContext>
	{
		[SerializeField, UniqueIdLinker (typeof (HelpBarElement))] 
		private UniqueId _dropBuildingItemDataUID = UniqueId.Invalid;

		[SerializeField, UniqueIdLinker (typeof (HelpBarElement))] 
		private UniqueId _storeItemDataUID = UniqueId.Invalid;

		private BuildingPlacementSequence _buildingPlacementSequence;

		protected override void OnDestroy()
		{
			_buildingPlacementSequence = null;

			base.OnDestroy();
		}

		public void Initialize(BuildingPlacementSequence sequence)
		{
			_buildingPlacementSequence = sequence;
		}

		public void RefreshUI ()
		{
			RequestHelpBarRefresh();
		}

		/// <summary>
		/// Starts from the base entries. It appends the drop entry only while the sequence reports
		/// CanConstruct, and the store entry only while the selected building can be disassembled.
		/// For example, with both true the result is the base entries plus two.
		/// </summary>
		public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds ()
		{
			List<UniqueId> uids = new List<UniqueId> ();
			uids.AddRange (base.GetHelpBarElementUniqueIds ());

			if(_buildingPlacementSequence.CanConstruct)
			{
				uids.Add (_dropBuildingItemDataUID);
			}

			if (_buildingPlacementSequence.SelectedBuilding.CanBeDisassembled())
			{
				uids.Add (_storeItemDataUID);
			}

			return uids;
		}

		public void CancelAction()
		{
			_buildingPlacementSequence.OnPlacementAction (PlacementAction.Cancel);
		}

		public void ValdiateAction ()
		{
			_buildingPlacementSequence.OnPlacementAction (PlacementAction.Validate);
		}

		public void RotateClockWiseAction ()
		{
			_buildingPlacementSequence.OnPlacementAction (PlacementAction.RotateClockWise);
		}

		public void RotateCounterClockWiseAction ()
		{
			_buildingPlacementSequence.OnPlacementAction (PlacementAction.RotateCounterClockWise);
		}

		/// <summary>
		/// Does nothing when the selected building can't be disassembled, which matches the store
		/// entry being absent from the help bar. Being async void, callers cannot await the saves.
		/// </summary>
		public async void PlaceBuildingInInventory()
		{
			if (_buildingPlacementSequence.SelectedBuilding.CanBeDisassembled())
			{
				_buildingPlacementSequence.OnPlacementAction (PlacementAction.StoreInInventory);

				// All three TrySave calls start before the await, so they run concurrently.
				// Task.WhenAll finishes once every one completes, and their bool results are not
				// checked here.
				List<Task<bool>> saveTasks = new ();
				saveTasks.Add ( ((Drasario.Game.Save.IRuntimeSaveModule)TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3EditablePerformanceShopSaveModule> ()).TrySave () );
				saveTasks.Add ( ((Drasario.Game.Save.IRuntimeSaveModule)TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3StaticPerformanceShopSaveModule> ()).TrySave () );
				saveTasks.Add ( ((Drasario.Game.Save.IRuntimeSaveModule)TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule> ()).TrySave() );

				await Task.WhenAll (saveTasks);
			}
		}

		protected override void _OnFocusEnter()
		{
			base._OnFocusEnter();

			// Plays the selection sound after the base focus handling.
			UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.MenuSelection);
		}
	}

}
