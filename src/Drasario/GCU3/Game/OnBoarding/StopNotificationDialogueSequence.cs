/*
 * Data step with no fields of its own; it only builds the runtime that stops the notification
 * dialogues.
 */
using Drasario.Common;
using Drasario.Game.OnBoarding;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Dialogues/Stop Notification Dialogue")]
    public class StopNotificationDialogueSequence : Drasario.Game.OnBoarding.ISequence
    {

        #region ISequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new StopNotificationDialogueRuntimeSequence(this);
        }

        #endregion
    }
}
