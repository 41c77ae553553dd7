/*
 * Base for onboarding triggers: builds a runtime watcher and reports whether its trigger condition
 * holds right now.
 */
namespace Drasario.Game.OnBoarding
{
    public abstract class IContextTrigger
    {
        public virtual bool IsInstantaneousOnly => false;

        public abstract IRuntimeContextTrigger ConstructRuntime();

        public abstract bool EvaluateTriggerCondition();
    }
}
