/*
 * Onboarding trigger that hooks a callback for a given RuntimeStep to events, unhooks it, and
 * accepts an extra ConditionValidator.
 */
using System;
using Drasario.Core.Tools;
using Drasario.Common;

namespace Drasario.Game.OnBoarding
{
  public interface IRuntimeContextTrigger : IDeletable
  {
    public void PlugCallbackAndEvents(Action<RuntimeStep> callback, RuntimeStep runtimeStep);
    public void UnplugCallbackAndEvents();
    public void SetAdditionalCondition(in ConditionValidator additionalCondition);
  }
}
