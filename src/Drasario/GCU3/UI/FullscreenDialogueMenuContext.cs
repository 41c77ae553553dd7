/*
 * Input context for the fullscreen dialogue menu. Submit and pointer clicks try to advance the
 * dialogue, and a held cancel skips it when the script allows. Both paths hide the menu once the
 * dialogue is done.
 */
#nullable enable

using System.Threading.Tasks;
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class FullscreenDialogueMenuContext : MenuContext, ICursorDisableContext
    {
        private FullscreenDialogueMenu? _fullscreenDialogueMenu;
        /// <summary>
        /// Back and menu actions are turned off; submit, cancel hold and pointer click are enabled.
        /// </summary>
        public FullscreenDialogueMenuContext(FullscreenDialogueMenu handler, MenuContext? ownerContext = null) : base(handler, ownerContext, actionFlags: ActionFlags.UseSubmit | ActionFlags.UseCancelHoldReady)
        {
            _fullscreenDialogueMenu = handler;

            IsUsingBack = false;
            IsUsingMenu = false;
            IsUsingSubmit = true;
            IsUsingCancelHoldReady = true;
            IsUsingPointerClick = true;
        }

        public override void Destroy()
        {
            _fullscreenDialogueMenu = null;
            base.Destroy();
        }

        protected override void SetUpHandler(BaseUIHandler handler)
        {
            base.SetUpHandler(handler);
            _fullscreenDialogueMenu = handler as FullscreenDialogueMenu;
        }

        protected override void _OnSubmit(BaseEventData? eventData)
        {
            var task = _fullscreenDialogueMenu!.TryAdvance();

            // TryAdvance returns CannotAdvance before any await, so a refused advance is already
            // complete here and the base submit handling is skipped.
            if (task.IsCompleted && task.Result == FullscreenDialogueMenu.ScreenTransition.CannotAdvance)
                return;

            base._OnSubmit(eventData);

            // The menu is hidden only when the advance reached the end of the script.
            _ = task.ContinueWith(task =>
            {
                if (task.Result == FullscreenDialogueMenu.ScreenTransition.Finished)
                    ((IMenu)_fullscreenDialogueMenu!).Hide();
            },
            TaskContinuationOptions.ExecuteSynchronously);
        }

        protected override void _OnCancelHoldReady(HoldEventData? eventData)
        {
            if (_fullscreenDialogueMenu == null || !_fullscreenDialogueMenu!.CanBeSkipped)
                return;

            // The menu is hidden once Skip's task ends, whatever its outcome.
            _ = _fullscreenDialogueMenu!.Skip().ContinueWith(task => ((IMenu?)_fullscreenDialogueMenu)?.Hide(),
            TaskContinuationOptions.ExecuteSynchronously);
        }

        protected override void _OnPointerClick(PointerEventData eventData)
        {
            base._OnPointerClick(eventData);
            // A click is handled as a submit, so it advances the dialogue too.
            _OnSubmit(eventData);
        }
    }
}
