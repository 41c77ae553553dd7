/*
 * Plays a sequence of notification dialogues in one menu, one after another. PlayDialogues shows
 * the first entry at once and keeps the rest on a stack. Each DialogueFinished from the menu pops
 * the next entry and initializes the menu again, and once the stack is empty the player raises
 * DialogFinished and hides the menu.
 */
using Drasario.Common;
using Drasario.CoreUI;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.UI
{
	public class NotificationDialogueMenuPlayer : IMenuPlayer<NotificationDialogueMenu>
	{
#region Fields
		NotificationDialogueRuntimeInfos _pendingDialogue;
		NotificationDialogueMenu _dialogueMenu;
		System.Action _dialogueFinishedEvent;
		Stack<NotificationDialogueRuntimeInfos> _pendingDialogueStack = new Stack<NotificationDialogueRuntimeInfos>();
#endregion

#region Properties
		public event System.Action DialogFinished
		{
			add 
			{
				_dialogueFinishedEvent -= value;
				_dialogueFinishedEvent += value;
			}
			remove
			{
				_dialogueFinishedEvent -= value;
			}
		}
#endregion

#region Constructor
		public NotificationDialogueMenuPlayer(in AssetReference assetRef) : base(assetRef, null) {}
#endregion

#region Methods

		// Event handler for dialogue completion
		void OnDialogueFinished()
		{
			if (_pendingDialogueStack.Count <= 0)
			{
				_pendingDialogue = null;
				_dialogueFinishedEvent?.Invoke();

				// A DialogFinished handler that calls PlayDialogues sets a new pending dialogue,
				// and this check then keeps the menu shown for it.
				if(_pendingDialogue == null)
				{
					UnplugAndHideMenu();
				}
				return;
			}
			
			_pendingDialogue = _pendingDialogueStack.Pop();
			
			if (_pendingDialogue == null)
			{
				_dialogueFinishedEvent?.Invoke();

				if(_pendingDialogue == null)
				{
					UnplugAndHideMenu();
				}
				return;
			}
			
			MenuLoader.RequestShow();
			
			PlayMenuIfNeeded();
		}

		public override void Delete()
		{
			_pendingDialogue = null;
			_pendingDialogueStack?.Clear();
			
			if (_dialogueMenu != null)
			{
				_dialogueMenu.DialogueFinished -= OnDialogueFinished;
				_dialogueMenu = null;
			}

			_dialogueFinishedEvent = null;
			
			base.Delete();
		}

		public void PlayDialogues(params NotificationDialogueRuntimeInfos[] dialogues)
		{
			int length = dialogues.Length;

			if (length <= 0)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("No Dialogue");
				return;
			}

			// A new call drops any dialogues still waiting from an earlier one.
			_pendingDialogueStack.Clear();
			
			// Pushing from the end down to index 1 leaves the earliest remaining entry on top: for
			// [A, B, C], A is shown now, then Pop yields B, then C.
			for (int i = length-1; i >= 1; i--)
			{
				_pendingDialogueStack.Push(dialogues[i]);
			}

			_pendingDialogue = dialogues[0];
			MenuLoader.RequestShow();

			PlayMenuIfNeeded();
		}

		public void StopDialogues()
		{
			// The stack is emptied before forcing the finish, so the OnDialogueFinished that
			// follows takes the empty branch and hides instead of popping another line.
			_pendingDialogueStack?.Clear();
			MenuLoader.RequestHide();

			NotificationDialogueMenu notificationDialogueMenu = MenuLoader.MenuInstance;
			if(notificationDialogueMenu != null)
			{
				notificationDialogueMenu.ForceFinishDialogue();
			}
		}

		// Safe cleanup and hide method
		void UnplugAndHideMenu()
		{
			if (_dialogueMenu != null)
			{
				_dialogueMenu.DialogueFinished -= OnDialogueFinished;
				var menu = _dialogueMenu;
				_dialogueMenu = null;
	
				// Hide the menu
				menu.Hide();
			}
		}

		protected override void PlayMenuIfNeeded()
		{
			NotificationDialogueMenu notificationDialogueMenu = MenuLoader.MenuInstance;
			if(_pendingDialogue != null && notificationDialogueMenu != null)
			{
				_dialogueMenu = notificationDialogueMenu;
				_dialogueMenu.DialogueFinished += OnDialogueFinished;
				notificationDialogueMenu.Initialize(_pendingDialogue);
			}
		}
#endregion
	}
}
