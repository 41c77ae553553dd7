/*
 * Authored data for the notification dialogue step. It holds the dialogue infos that the runtime
 * turns into runtime parameters, and a flag choosing whether the step finishes as soon as the
 * dialogue starts or only once the menu hides.
 */
using Drasario.Common;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.UI;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Dialogues/Notification Dialogue")]
    public class NotificationDialogueSequence : Drasario.Game.OnBoarding.ISequence
    {
        #region SerializableFields

        [DtdSerializeField] private NotificationDialogueSerializableInfos _dialogueInfos = new NotificationDialogueSerializableInfos();
        /// <summary>
        /// Defaults to true, which is the finish-immediately shape.
        /// </summary>
        [DtdSerializeField] private bool _shouldEndIfAnotherDialogTriggers = true;

        #endregion

        #region properties

        public NotificationDialogueSerializableInfos DialogueInfos => _dialogueInfos;
        public bool ShouldEndIfAnotherDialogTriggers => _shouldEndIfAnotherDialogTriggers;

        #endregion

        #region ISequence

        public override IRuntimeSequence ConstructRuntime()
        {
            return new NotificationDialogueRuntimeSequence(this);
        }

        #endregion
    }
}
