/*
 * Shared base for runtime watchers. It holds the static trigger, the callback and the RuntimeStep
 * to report to, and an optional extra condition. PlugCallbackAndEvents stores the callback, then
 * lets the subclass subscribe. Subclasses call CallTriggerEvent when their condition holds, which
 * invokes the callback with the stored step only if a callback is set and the extra condition
 * passes. Delete unplugs and then clears every reference.
 */
using Drasario.Common;
using Drasario.Core.Tools;
using System;

namespace Drasario.Game.OnBoarding
{
    public abstract class IGenericRuntimeContextTrigger<t_contextTrigger> : IRuntimeContextTrigger, IDeletable
        where t_contextTrigger : IContextTrigger

    {
        private t_contextTrigger _contextTrigger;
        private ConditionValidator _additionalCondition;

        private Action<RuntimeStep> _callbackEvent;
        private RuntimeStep _runtimeStep;

        #region Public abstract method

        protected abstract void PlugEvents();

        protected abstract void UnplugEvents();

        #endregion

        #region Public property

        public t_contextTrigger ContextTrigger => _contextTrigger;

        #endregion

        #region Constructor / destructor

        public IGenericRuntimeContextTrigger(t_contextTrigger contextTrigger)
        {
            _contextTrigger = contextTrigger;
        }

        #endregion

        #region Public methods

        public void PlugCallbackAndEvents(Action<RuntimeStep> callback, RuntimeStep runtimeStep)
        {
            _callbackEvent = callback;
            // Stored before PlugEvents so that any event raised once subscribed finds the callback
            // in place.
            _runtimeStep = runtimeStep;

            PlugEvents();
        }

        public void UnplugCallbackAndEvents()
        {
            // Only the callback is cleared; the step and the extra condition stay for a later
            // plug.
            _callbackEvent = null;

            UnplugEvents();
        }

        public virtual void Delete()
        {
            UnplugCallbackAndEvents();

            // References are cleared only after unplugging, while subclasses can still reach them.
            _contextTrigger = null;
            _callbackEvent = null;
            _runtimeStep = null;
            _additionalCondition = null;
        }

        public void SetAdditionalCondition(in ConditionValidator additionalCondition)
        {
            _additionalCondition = additionalCondition;
        }

        protected void CallTriggerEvent()
        {
            // A null callback, as after unplugging, suppresses the call even if events still
            // arrive.
            if (_callbackEvent != null)
            {
                // A null extra condition counts as satisfied.
                if (_additionalCondition == null || _additionalCondition.Evaluate())
                {
                    _callbackEvent(_runtimeStep);
                }
            }
        }

        #endregion
    }
}
