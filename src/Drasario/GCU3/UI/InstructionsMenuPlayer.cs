using System.Collections.Generic;
using Drasario.Common;
using Drasario.CoreUI;
using Drasario.Core.UI;
using Drasario.Core.Localization;
using Drasario.Core.FileSystem;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.UI
{
	/// <summary>
	/// Plays a list of instruction pages one at a time through a single menu instance, allowing
	/// forward and backward paging.
	/// </summary>
	public sealed class InstructionsMenuPlayer : IMenuPlayer<InstructionsMenu>
	{
#region Fields
		InstructionsRuntimeInfos _pendingInstruction;
		List<InstructionsRuntimeInfos> _instructionsList;

		/// <summary>
		/// Index into _instructionsList of the page on screen; 0 is the first page and also selects
		/// the open sound.
		/// </summary>
		int _currentInstructionIndex;
		InstructionsMenu _instructionsMenu;

		/// <summary>
		/// True only for the first page of a fresh list; paging forward or back clears it before
		/// the next page is shown.
		/// </summary>
		bool _useNoInteractionProtection;
#endregion

#region Constructor
		public InstructionsMenuPlayer(AssetReference assetRef) : base(assetRef, SimpleWaiterDisplayMode.Invisible) {}
#endregion
#region Methods

		// Event handler for instruction completion
		void OnInstructionFinished()
		{
			// Advancing past the last page ends the sequence; with three pages, finishing index 2
			// makes it 3 and closes the menu.
			_currentInstructionIndex++;
			
			// Check if we've reached the end of the list
			if (_currentInstructionIndex >= _instructionsList.Count)
			{
				_instructionsList.Clear();
				_instructionsList = null;
				UnplugAndHideMenu();
				return;
			}
			
			// A null entry in the list stops the sequence here, but the list is kept, so a later
			// PlayInstructions call appends to it.
			_pendingInstruction = _instructionsList[_currentInstructionIndex];
			
			// If we got a null instruction, cleanup and exit
			if (_pendingInstruction == null)
			{
				if (_pendingInstruction == null)
					UnplugAndHideMenu();
				return;
			}

			_useNoInteractionProtection = false;
			
			// Initialize the menu with the next instruction
			MenuLoader.RequestShow();

			// Force the show animation to play
			MenuLoader.MenuInstance.ForceShowAnimation();
			
			PlayMenuIfNeeded();
		}

		/// <summary>
		/// Steps back one page without touching the list; nothing happens on the first page.
		/// </summary>
		void OnPreviousRequested()
		{
			if (_currentInstructionIndex <= 0)
				return;

			_currentInstructionIndex--;

			if (_instructionsList == null || _currentInstructionIndex >= _instructionsList.Count)
				return;

			_useNoInteractionProtection = false;

			// Use the previous instruction directly without going through MoveNext (no stack via OnInstructionFinished)
			_pendingInstruction = _instructionsList[_currentInstructionIndex];
			PlayMenuIfNeeded();
		}

		/// <summary>
		/// Drops the queue and the menu's event subscriptions before the base teardown.
		/// </summary>
		public override void Delete()
		{
			_pendingInstruction = null;
			if (_instructionsList != null)
			{
				_instructionsList.Clear();
				_instructionsList = null; // Clear queue
			}
			
			if (_instructionsMenu != null)
			{
				_instructionsMenu.InstructionFinished -= OnInstructionFinished; // Unsubscribe
				_instructionsMenu.PreviousRequested -= OnPreviousRequested;
				_instructionsMenu = null;
			}
			
			base.Delete();
		}

		/// <summary>
		/// Starts a new list when none is playing, otherwise appends so the current page keeps
		/// playing. An empty argument only logs an error.
		/// </summary>
		public void PlayInstructions(params InstructionsRuntimeInfos[] instructions)
		{
			if (instructions.Length <= 0)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("No Instruction");
				return;
			}

			// If we're not currently displaying instructions, reset the queue
			if (_instructionsList == null || _instructionsList.Count <= 0)
			{
				// Copies the argument so later changes to the caller's array do not alter the
				// queue.
				_instructionsList = new List<InstructionsRuntimeInfos>(instructions);
				_currentInstructionIndex = 0;
				_pendingInstruction = _instructionsList[0];
				_useNoInteractionProtection = true;
			}
			else
			{
				// Otherwise append to the existing queue
				_instructionsList.AddRange(new List<InstructionsRuntimeInfos>(instructions));
			}
			
			MenuLoader.RequestShow();

			PlayMenuIfNeeded();
		}

		// Safe cleanup and hide method
		void UnplugAndHideMenu()
		{
			// Nothing happens when no menu is attached, and then the queue is left as it is.
			if (_instructionsMenu != null)
			{
				_instructionsMenu.InstructionFinished -= OnInstructionFinished; // Unsubscribe
				_instructionsMenu.PreviousRequested -= OnPreviousRequested;
				var menu = _instructionsMenu;
				_instructionsMenu = null;

				// Clear the queue to ensure we don't trigger more instructions after closing
				if (_instructionsList != null)
				{
					_instructionsList.Clear();
					_instructionsList = null;
				}
				
				// Hide the menu
				((IMenu)menu).Hide();
			}
		}

		/// <summary>
		/// Attaches to the loaded menu instance and shows the pending page. Does nothing until the
		/// instance exists and a page is pending.
		/// </summary>
		protected override void PlayMenuIfNeeded()
		{
			InstructionsMenu instructionsMenu = MenuLoader.MenuInstance;
			if(_pendingInstruction != null && instructionsMenu != null)
			{
				bool shouldPlayOpenSound = (_currentInstructionIndex == 0);
			
				_instructionsMenu = instructionsMenu; // Store reference

				// The handlers are added on every page, so repeated pages rely on the menu's event
				// to avoid double subscription.
				_instructionsMenu.InstructionFinished += OnInstructionFinished; // Subscribe
				_instructionsMenu.PreviousRequested += OnPreviousRequested;
				instructionsMenu.Initialize(_pendingInstruction, shouldPlayOpenSound, _useNoInteractionProtection);
			}
		}
	}
#endregion
}
