/*
 * Keeps a button visibly pressed for a short time: TrySetPressedState shows Pressed only if
 * interactable and starts a countdown, and Update then returns it to Normal or Disabled.
 */
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public sealed class OptionSelectorButton : StateFulButton
	{
		[SerializeField]
		private float _keepPressDuration = 0.25f;

		private float _keepPressTimer;

		public bool TrySetPressedState()
		{
			if (IsInteractable())
			{
				_keepPressTimer = _keepPressDuration;
				DoStateTransition(SelectionState.Pressed, instant: false);
				return true;
			}
			return false;
		}

		public void Update()
		{
			if (_keepPressTimer >= 0f)
			{
				// Unscaled time lets the countdown finish even while Time.timeScale is 0.
				_keepPressTimer -= Time.unscaledDeltaTime;
				if (_keepPressTimer <= 0f)
				{
					if (IsInteractable())
					{
						DoStateTransition(SelectionState.Normal, instant: false);
					}
					else
					{
						DoStateTransition(SelectionState.Disabled, instant: false);
					}
				}
			}
		}
	}
}
