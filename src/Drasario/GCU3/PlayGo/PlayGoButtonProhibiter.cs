using System;
using Drasario.Common;
using Drasario.GCU3.UI;
using UnityEngine;

namespace Drasario.GCU3.PlayGo
{
    /// <summary>
    /// Must be used for button component, or anything that must be prohibited while PlayGo is alive.
    /// </summary>
    public class PlayGoButtonProhibiter: MonoBehaviour
    {
        /// <summary>
        /// The UI handler that changed by playgo state any information.
        /// </summary>
        [SerializeField]
        private ButtonUIHandler _buttonUIHandler;

        /// <summary>
        /// The suffix of the key for the contextual informations.
        /// </summary>
        [SerializeField]
        private string _localizedKey = "TOOLTIP_PLAYGO";

        /// <summary>
        /// The manager may already be destroyed during teardown, so its absence is treated as
        /// nothing left to unsubscribe.
        /// </summary>
        protected virtual void OnDestroy()
        {
            // Unsubscribe for good measures.
            if (!PlayGoManager.HasInstance)
            {
                return;
            }

            PlayGoManager.Instance.PlayGoFinished -= OnPlayGoFinished;
        }

        protected virtual void Start()
        {
            // When the install is already finished, the button keeps its default state and no
            // subscription is made.
            if (IsAvailable())
            {
                return;
            }

            // Subscribing before disabling means a failure in UpdateButtonHandler still leaves the
            // button able to re-enable on finish.
            PlayGoManager.Instance.PlayGoFinished += OnPlayGoFinished;

            try
            {
                UpdateButtonHandler(false);
            }
            catch (Exception exception)
            {
                IDrasarioLogger.LogError<GCU3Tags.PlayGo>(this.GetType().Name, exception.Message);
            }
        }

        /// <summary>
        /// Define if the button is available or not.
        /// </summary>
        public virtual bool IsAvailable()
        {
            return PlayGoManager.HasInstance && PlayGoManager.Instance.IsFinished();
        }

        /// <summary>
        /// Method that allows for derived class to modifies the availability of the button at a certain moment.
        /// </summary>
        protected virtual void OnPlayGoFinished()
        {
            try
            {
                // Rechecked because the event can fire from a focus change, and a derived
                // IsAvailable may add its own conditions.
                if (IsAvailable())
                {
                    UpdateButtonHandler(true);
                }
            }
            catch (Exception exception)
            {
                IDrasarioLogger.LogError<GCU3Tags.PlayGo>(this.GetType().Name, exception.Message);
            }
        }

        protected virtual void UpdateButtonHandler(bool isEnabled)
        {
            _buttonUIHandler.SetDisabled(!isEnabled);
            // The tooltip key is set in both states; only its visibility changes, shown while
            // disabled.
            _buttonUIHandler.SetLocalizedTooltipText(_localizedKey);
            _buttonUIHandler.EnableTooltip(!isEnabled);
        }
    }
}
